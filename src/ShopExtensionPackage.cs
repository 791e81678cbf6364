/*
 * Installs the extension files embedded under the "ShopPackage." resource prefix into a
 * "shop-extension" folder below a root, so one complete set of files replaces another in a single
 * step. Ensure holds a per-session named mutex, runs an optional registration callback, then calls
 * Install. Install builds the new set in a ".next" folder, moves the live folder to ".previous",
 * and renames ".next" into place, moving ".previous" back if that rename fails. It does nothing
 * when the live manifest has a newer version or every embedded file already matches byte for byte.
 * ClearStaging empties a leftover staging folder, or renames it aside when it holds anything
 * unexpected.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObtaRix.Desktop;

/// <summary>
/// The all-or-nothing extension package exported with the application, installed
/// into a shared current-user location.
/// </summary>
internal static class ShopExtensionPackage
{
    /// <summary>
    /// Default root for Ensure: an ObtaRix folder under the current user's local application data.
    /// </summary>
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObtaRix");

    /// <summary>
    /// Read once, the first time the class is used; a missing resource or unparsable version throws
    /// from the type initializer.
    /// </summary>
    internal static Version RequiredVersion { get; } = ReadRequiredVersion();

    private static Version ReadRequiredVersion()
    {
        using Stream manifest = typeof(ShopExtensionPackage).Assembly.GetManifestResourceStream("ShopPackage.manifest.json")!;
        using JsonDocument document = JsonDocument.Parse(manifest);
        return Version.Parse(document.RootElement.GetProperty("version").GetString()!);
    }

    /// <summary>
    /// Compares version components as numbers: with RequiredVersion 1.2.0, "1.10" and "1.2.0" pass,
    /// while "1.1.9" and unparsable text fail.
    /// </summary>
    internal static bool AcceptsVersion(string value) =>
        Version.TryParse(value, out Version? version) && version >= RequiredVersion;

    internal static void Ensure(string root, Action? registerHost = null)
    {
        // Installation is allowed in an already-open older desktop, but one writer
        // updates this shared current-user location at a time. The lock is an optimizer;
        // content validation below remains the authority.
        using Mutex update = new(false, @"Local\ObtaRix.ExtensionPackage");
        // A timeout throws before the inner try, so ReleaseMutex never runs on a mutex this thread
        // does not own. AbandonedMutexException means the wait still took ownership from a holder
        // that exited, so installation goes ahead.
        try { if (!update.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException("店铺助手正在更新，请稍后重试。"); }
        catch (AbandonedMutexException) { }
        // The callback runs under the same lock, before any file is written.
        try { registerHost?.Invoke(); Install(root); }
        finally { update.ReleaseMutex(); }
    }

    private static void Install(string root)
    {
        Assembly assembly = typeof(ShopExtensionPackage).Assembly;
        Dictionary<string, byte[]> files = new(StringComparer.Ordinal);
        // The resource name minus the prefix becomes the file name, e.g.
        // "ShopPackage.manifest.json" becomes "manifest.json".
        foreach (string name in assembly.GetManifestResourceNames().Where(name => name.StartsWith("ShopPackage.", StringComparison.Ordinal)))
        {
            using Stream content = assembly.GetManifestResourceStream(name)!;
            using MemoryStream bytes = new();
            content.CopyTo(bytes); files.Add(name["ShopPackage.".Length..], bytes.ToArray());
        }
        // Throws if no manifest resource is embedded, before anything on disk is touched.
        Version version = Version.Parse(JsonNode.Parse(files["manifest.json"])!["version"]!.GetValue<string>());
        Directory.CreateDirectory(root);
        string live = Path.Combine(root, "shop-extension"), next = live + ".next", previous = live + ".previous";
        // Recovers from a promotion that stopped after live was moved to previous but before next
        // was moved in.
        if (!Directory.Exists(live) && Directory.Exists(previous)) Directory.Move(previous, live);
        string liveManifest = Path.Combine(live, "manifest.json");
        if (File.Exists(liveManifest))
        {
            // An unreadable live manifest, or an equal or older version, falls through to the byte
            // comparison.
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(liveManifest));
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("version", out JsonElement liveVersion) &&
                    liveVersion.ValueKind == JsonValueKind.String &&
                    Version.TryParse(liveVersion.GetString(), out Version? installed) &&
                    installed > version)
                {
                    // Never downgrade an existing extension.
                    return;
                }
            }
            catch (JsonException) { }
        }
        // The length check avoids reading files whose size already differs. Files in live that are
        // not in the package do not affect the result.
        bool current = files.All(f => File.Exists(Path.Combine(live, f.Key)) && new FileInfo(Path.Combine(live, f.Key)).Length == f.Value.Length && File.ReadAllBytes(Path.Combine(live, f.Key)).AsSpan().SequenceEqual(f.Value));
        if (current) return;
        ClearStaging(next, files.Keys);
        Directory.CreateDirectory(next);
        foreach ((string id, byte[] content) in files) File.WriteAllBytes(Path.Combine(next, id), content);
        // Directory.Move fails when the target exists, so previous must be gone before live is
        // moved onto it.
        ClearStaging(previous, files.Keys);
        // Promote the complete, exact package.
        if (Directory.Exists(live)) Directory.Move(live, previous);
        // On failure the old folder is restored to live before the exception is rethrown.
        try { Directory.Move(next, live); }
        catch { if (!Directory.Exists(live) && Directory.Exists(previous)) Directory.Move(previous, live); throw; }
    }

    private static void ClearStaging(string path, ICollection<string> knownFiles)
    {
        // A staging folder that is missing, or vanishes before its attributes are read, counts as
        // already cleared.
        if (!Directory.Exists(path)) return;
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return; }
        catch (DirectoryNotFoundException) { return; }
        bool link = (attributes & FileAttributes.ReparsePoint) != 0;
        string[] entries = link ? [] : Directory.GetFileSystemEntries(path);
        // A link, an unknown name or a subfolder means the folder is renamed aside with a random
        // suffix instead of deleted, and a link is never followed.
        if (link || entries.Any(entry => !knownFiles.Contains(Path.GetFileName(entry)) || (File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0))
        { Directory.Move(path, $"{path}.saved-{Guid.NewGuid():N}"); return; }
        // Only known plain files remain here, so the folder is empty before Directory.Delete.
        foreach (string entry in entries) File.Delete(entry);
        Directory.Delete(path);
    }
}
