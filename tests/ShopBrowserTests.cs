/*
 * Tests ShopBrowser, whose static helpers turn shell state into a browser launch and shop
 * shortcuts. State builds the shell state in memory with three shops: shop 1 is automatic with
 * mall 111 and avatar 30, shop 2 is hidden with no mall id and is owned by shop 1, and shop 3 is
 * manual with mall 333. Prepare maps a shop to its owner's profile and proxy arguments, and
 * ShortcutUrl maps it to a seller or storefront address. Other helpers choose the automatic shops
 * and handle the profile directory and avatar files. Refusals come back as ShellException codes.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json.Nodes;
using Xunit;

namespace ObtaRix.Desktop;

public class ShopBrowserTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("obtarix-browser-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private static JsonObject State(string? browser = null) => new()
    {
        ["shops"] = JsonNode.Parse("""
            {"items":[{"id":1,"shopId":"111","auto":true},{"id":2,"shopId":"未获取","auto":true,"hidden":true},
                      {"id":3,"shopId":"333","auto":false}],"selectedId":1}
            """),
        ["accountShopOwners"] = new JsonObject { ["2"] = 1 },
        ["shopAvatars"] = new JsonObject { ["1"] = 30 },
        ["browser"] = browser,
    };

    // On Linux FileVersionInfo reads a managed assembly's attributes, so this file passes as Chrome.
    private string Chrome()
    {
        var path = Path.Combine(directory, "chrome.exe");
        // Emits an empty assembly that carries only the product attribute, and
        // PersistedAssemblyBuilder writes it to disk so that FileVersionInfo can read it.
        var builder = new PersistedAssemblyBuilder(new AssemblyName("chrome"), typeof(object).Assembly);
        builder.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, ["Google Chrome"]));
        builder.DefineDynamicModule("chrome");
        builder.Save(path);
        return path;
    }

    [Fact]
    public void PrepareStartsTheSessionRootsProfile()
    {
        var chrome = Chrome();
        // Shop 2 is owned by shop 1, so it starts in shop 1's profile directory with shop 1's
        // avatar 30, and the proxy's trailing slash is dropped in --proxy-server.
        var (start, avatar) = ShopBrowser.Prepare(State(chrome), directory, 2, new JsonObject { ["proxy"] = "http://127.0.0.1:8080/" });
        Assert.Equal(chrome, start.FileName);
        Assert.Equal("--user-data-dir=" + Path.Combine(directory, "ShopBrowsers", "1", "Chrome"), start.ArgumentList[0]);
        Assert.Equal("--proxy-server=http://127.0.0.1:8080", start.ArgumentList[1]);
        Assert.Equal(30, avatar);
        // Shop 3 with no proxy detail gets --no-proxy-server as its second argument.
        Assert.Equal("--no-proxy-server", ShopBrowser.Prepare(State(chrome), directory, 3, []).Start.ArgumentList[1]);
    }

    /// <summary>
    /// The cases are an unknown shop, no browser set, a missing file, a chrome.exe that is not
    /// Chrome, a proxy with user info, and a socks5 proxy with a proxy user.
    /// </summary>
    [Theory]
    [InlineData(9, "", "", "", "not_found")]
    [InlineData(1, "", "", "", "browser_missing")]
    [InlineData(1, "/nonexistent/chrome.exe", "", "", "browser_missing")]
    [InlineData(1, "plain", "", "", "browser_unsupported")]
    [InlineData(1, "chrome", "http://user@127.0.0.1:8080", "", "invalid_proxy")]
    [InlineData(1, "chrome", "socks5://127.0.0.1:1080", "user", "proxy_auth")]
    public void PrepareRefuses(int id, string browser, string proxy, string proxyUser, string code)
    {
        // "chrome" and "plain" are markers that are swapped for real files before the call.
        if (browser == "chrome") browser = Chrome();
        if (browser == "plain")
        {
            // This file is also named chrome.exe, in its own subdirectory, and it is still
            // browser_unsupported, so the file name alone does not pass.
            browser = Path.Combine(Directory.CreateDirectory(Path.Combine(directory, "plain")).FullName, "chrome.exe");
            File.WriteAllBytes(browser, [0x4d, 0x5a]);
        }
        var details = new JsonObject { ["proxy"] = proxy, ["proxyUser"] = proxyUser };
        Assert.Equal(code, Assert.Throws<ShellException>(() => ShopBrowser.Prepare(State(browser), directory, id, details)).Code);
    }

    /// <summary>
    /// Shop 2 has no mall id, so its storefront needs the sessionMall argument and otherwise fails
    /// with mall_id_missing; customs and compliance give fixed addresses.
    /// </summary>
    [Theory]
    [InlineData("customs", 1, null, "https://agentseller.temu.com/govern/suit-property-v2")]
    [InlineData("compliance", 1, null, "https://agentseller.temu.com/govern/dashboard")]
    [InlineData("storefront", 1, null, "https://www.temu.com/mall.html?mall_id=111")]
    [InlineData("storefront", 2, "222", "https://www.temu.com/mall.html?mall_id=222")]
    [InlineData("storefront", 2, null, "mall_id_missing")]
    [InlineData("storefront", 9, null, "not_found")]
    [InlineData("orders", 1, null, "invalid_target")]
    public void ShortcutUrlResolvesTargets(string target, int id, string? sessionMall, string expected)
    {
        if (expected.StartsWith("https://"))
            Assert.Equal(expected, ShopBrowser.ShortcutUrl(State(), id, target, sessionMall));
        else
            Assert.Equal(expected, Assert.Throws<ShellException>(() => ShopBrowser.ShortcutUrl(State(), id, target, sessionMall)).Code);
    }

    /// <summary>
    /// Shop 2 is hidden and shop 3 has auto set to false, so only shop 1 is returned.
    /// </summary>
    [Fact]
    public void AutomaticShopIdsSkipsHiddenAndManualShops() =>
        Assert.Equal([1], ShopBrowser.AutomaticShopIds(State()));

    [Fact]
    public void TaskbarProfileDirectoryKeepsTheKindAndCreatesOnlyOnLaunch()
    {
        var profile = Path.Combine(directory, "ShopBrowsers", "1", "Edge");
        // A trailing separator is accepted, and the result is a sibling of the profile directory
        // whose name starts with "Edge.".
        var resolved = ShopBrowser.TaskbarProfileDirectory(profile + Path.DirectorySeparatorChar, false);
        Assert.StartsWith("Edge.", Path.GetFileName(resolved));
        Assert.Equal(Path.GetDirectoryName(profile), Path.GetDirectoryName(resolved));
        // Passing false resolves the path without creating it, while passing true returns the same
        // path and creates the directory.
        Assert.False(Directory.Exists(resolved));
        Assert.Equal(resolved, ShopBrowser.TaskbarProfileDirectory(profile, true));
        Assert.True(Directory.Exists(resolved));
    }

    [Fact]
    public void ApplyShopProfilePreferencesWritesTheAvatar()
    {
        var localState = Path.Combine(directory, "Local State");
        var preferences = Path.Combine(directory, "Default", "Preferences");
        // Local State already holds an unrelated key and a profile name, and both must survive the
        // update.
        const string original = """{"browser":{"x":1},"profile":{"info_cache":{"Default":{"name":"店"}}}}""";
        File.WriteAllText(localState, original);
        // A null avatar changes nothing: Local State keeps its exact text and no Preferences file
        // is created.
        ShopBrowser.ApplyShopProfilePreferences(directory, null);
        Assert.Equal(original, File.ReadAllText(localState));
        Assert.False(File.Exists(preferences));

        // Avatar 30 sets the avatar icon and clears the default-avatar flag in Local State, keeps
        // the other keys, and writes avatar_index into a newly created Default/Preferences.
        ShopBrowser.ApplyShopProfilePreferences(directory, 30);
        var state = JsonNode.Parse(File.ReadAllText(localState))!;
        var entry = state["profile"]!["info_cache"]!["Default"]!;
        Assert.Equal(1, state["browser"]!["x"]!.GetValue<int>());
        Assert.Equal("店", entry["name"]!.GetValue<string>());
        Assert.Equal("chrome://theme/IDR_PROFILE_AVATAR_30", entry["avatar_icon"]!.GetValue<string>());
        Assert.False(entry["is_using_default_avatar"]!.GetValue<bool>());
        var profile = JsonNode.Parse(File.ReadAllText(preferences))!["profile"]!;
        Assert.Equal(30, profile["avatar_index"]!.GetValue<int>());
        Assert.False(profile["using_default_avatar"]!.GetValue<bool>());
    }
}
