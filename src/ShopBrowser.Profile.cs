using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace ObtaRix.Desktop;

static partial class ShopBrowser
{
    /// <summary>
    /// Only an http, https or socks5 address with no credentials, path, query or fragment is a
    /// proxy the browser switch can carry; the connection settings accept the same.
    /// </summary>
    internal static bool IsProxyUri(string? proxy, [NotNullWhen(true)] out Uri? proxyUri) =>
        Uri.TryCreate(proxy, UriKind.Absolute, out proxyUri)
        && proxyUri.Scheme is ("http" or "https" or "socks5")
        && proxyUri.UserInfo.Length == 0 && proxyUri.Query.Length == 0 && proxyUri.Fragment.Length == 0
        && proxyUri.AbsolutePath is ("" or "/");

    /// <summary>
    /// The folder a shop browser really runs with, beside its base profile
    /// ShopBrowsers/&lt;id&gt;/&lt;Chrome|Edge&gt;: for Edge it is ShopBrowsers/&lt;id&gt;/Edge.Taskbar, so the
    /// name still tells the browser kind. Only a launch creates it.
    /// </summary>
    internal static string TaskbarProfileDirectory(string profile, bool create)
    {
        var full = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var directory = Path.Combine(Path.GetDirectoryName(full)!, Path.GetFileName(full) + ".Taskbar");
        if (create) Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Writes the shop's avatar into the browser profile, where the browser reads it for its
    /// window and taskbar picture: Local State's profile list and the Default profile's
    /// preferences. A null avatar leaves the profile's own choice alone.
    /// </summary>
    internal static void ApplyShopProfilePreferences(string profile, int? avatarIndex)
    {
        if (avatarIndex is not { } avatar) return;
        UpdateJson(Path.Combine(profile, "Local State"), root =>
        {
            var entry = EnsureObject(EnsureObject(EnsureObject(root, "profile"), "info_cache"), "Default");
            entry["avatar_icon"] = "chrome://theme/IDR_PROFILE_AVATAR_" + avatar;
            entry["is_using_default_avatar"] = false;
        });
        UpdateJson(Path.Combine(profile, "Default", "Preferences"), root =>
        {
            var entry = EnsureObject(root, "profile");
            entry["avatar_index"] = avatar;
            entry["using_default_avatar"] = false;
        });
    }

    /// <summary>
    /// A missing or unreadable file starts from an empty object. The file is replaced whole, and
    /// only when the change alters it.
    /// </summary>
    private static void UpdateJson(string path, Action<JsonObject> change)
    {
        JsonObject? root = null;
        try { if (File.Exists(path)) root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        root ??= [];
        var before = root.ToJsonString();
        change(root);
        var after = root.ToJsonString();
        if (after == before && File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, after);
        File.Move(temporary, path, true);
    }
}
