/*
 * Tests ShopExtensionPackage.Ensure, which copies the package embedded under the "ShopPackage."
 * resource prefix into root/shop-extension. When the live copy has been changed, it is replaced
 * and the old files move to shop-extension.previous. A live copy with a higher manifest version is
 * left alone. A previous directory with no live copy, as an interrupted update leaves behind,
 * leads to a fresh install.
 */
using Xunit;

namespace ObtaRix.Desktop;

public class ShopExtensionPackageTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("obtarix-package-").FullName;
    private string Live(string file = "") => Path.Combine(root, "shop-extension", file);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Reads an embedded resource in full, so the installed files can be compared byte for byte.
    /// </summary>
    private static byte[] Embedded(string file)
    {
        using var stream = typeof(ShopExtensionPackage).Assembly.GetManifestResourceStream("ShopPackage." + file)!;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    [Fact]
    public void EnsureInstallsTheEmbeddedPackage()
    {
        var registered = false;
        // The optional callback runs on this first install.
        ShopExtensionPackage.Ensure(root, () => registered = true);
        Assert.True(registered);
        Assert.Equal(Embedded("manifest.json"), File.ReadAllBytes(Live("manifest.json")));
        Assert.Equal(Embedded("index.html"), File.ReadAllBytes(Live("index.html")));

        File.WriteAllText(Live("index.html"), "changed");
        // Editing index.html is enough to make Ensure install again, and the edited copy ends up
        // in shop-extension.previous.
        ShopExtensionPackage.Ensure(root);
        Assert.Equal(Embedded("index.html"), File.ReadAllBytes(Live("index.html")));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(root, "shop-extension.previous", "index.html")));
    }

    [Fact]
    public void EnsureNeverDowngrades()
    {
        Directory.CreateDirectory(Live());
        File.WriteAllText(Live("manifest.json"), """{"version":"99.0.0"}""");
        // Version 99.0.0 is kept, and nothing is copied over it, not even the missing index.html.
        ShopExtensionPackage.Ensure(root);
        Assert.Equal("""{"version":"99.0.0"}""", File.ReadAllText(Live("manifest.json")));
        Assert.False(File.Exists(Live("index.html")));
    }

    [Fact]
    public void EnsureRecoversAHalfFinishedUpdate()
    {
        var previous = Directory.CreateDirectory(Path.Combine(root, "shop-extension.previous")).FullName;
        File.WriteAllText(Path.Combine(previous, "manifest.json"), """{"version":"0.1.0"}""");
        // Only the previous directory exists, and Ensure installs the live copy while leaving
        // previous unchanged.
        ShopExtensionPackage.Ensure(root);
        Assert.Equal(Embedded("index.html"), File.ReadAllBytes(Live("index.html")));
        Assert.Equal("""{"version":"0.1.0"}""", File.ReadAllText(Path.Combine(previous, "manifest.json")));
    }
}
