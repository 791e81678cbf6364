/*
 * Exercises ShellStore, which keeps the desktop shell's state in one JSON file and accepts a
 * change only when it quotes the current revision. Each test gets its own temporary directory, and
 * the Store helper seeds a file at revision 5, so the next change must quote 5. Each accepted
 * change raises the revision by one. Save takes a payload of revision, section and data, while
 * other calls select or sync shops, change a shop's appearance and mark notifications read.
 * Refusals arrive as ShellException codes, and the tests check both the code and that the file on
 * disk stayed as it was.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ObtaRix.Desktop;

public class ShellStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own directory and no two
    /// tests share a state file; Dispose deletes it recursively.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("obtarix-shell-").FullName;
    private string FilePath => Path.Combine(directory, "shell-state.json");

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// The payload is an anonymous object, so the JSON property names revision, section and data
    /// come straight from the parameter names.
    /// </summary>
    private static JsonElement Payload(long revision, string section, object? data) =>
        JsonSerializer.SerializeToElement(new { revision, section, data });

    /// <summary>
    /// Builds one shop item as JSON text, with its mall in shopId. hidden is written as a lowercase
    /// JSON literal because interpolating a C# bool would give True.
    /// </summary>
    private static string Shop(int id, string mall = "未获取", bool hidden = false) =>
        $$"""{"id":{{id}},"name":"店{{id}}","platform":"TEMU","shopId":"{{mall}}","auto":false,"hidden":{{(hidden ? "true" : "false")}}}""";

    /// <summary>
    /// extra is spliced in just before the closing brace of the top-level object, so it must start
    /// with a comma, as in the accountShopOwners and accountShopCatalog fragments below.
    /// </summary>
    private ShellStore Store(string items, int selected, string extra = "", string notifications = "[]")
    {
        File.WriteAllText(FilePath, $$"""
            {"version":1,"revision":5,"shops":{"items":[{{items}}],"selectedId":{{selected}}},
             "connection":{"proxyUrl":"","timeoutSeconds":30},"favorites":[],"usage":[],"notifications":{{notifications}}{{extra}}}
            """);
        // The store is built after the file is written, so it starts from the seeded state at
        // revision 5.
        return new ShellStore(FilePath);
    }

    /// <summary>
    /// Asserts that the action throws ShellException and returns its Code for comparison.
    /// </summary>
    private static string Code(Action action) => Assert.Throws<ShellException>(action).Code;

    private static JsonNode Item(JsonObject state, int index) => state["shops"]!["items"]![index]!;

    [Fact]
    public void SavesEachSectionAndLoadsItBack()
    {
        // An empty file named msedge.exe is enough for the browser section here, while a path that
        // does not exist is refused in SaveRefusesInvalidSections.
        var edge = Path.Combine(directory, "msedge.exe");
        File.WriteAllText(edge, "");
        var store = new ShellStore(FilePath);
        // With no file the store starts at revision 0, so these five saves quote 0 to 4 in turn,
        // and the loaded revision is 5.
        store.Save(Payload(0, "shops", new { items = new[] { new { id = 1, name = "一号店", platform = "TEMU", shopId = "12345", auto = false } }, selectedId = 1 }));
        store.Save(Payload(1, "connection", new { proxyUrl = "socks5://127.0.0.1:1080", timeoutSeconds = 20 }));
        store.Save(Payload(2, "favorites", new[] { "pricing", "customs" }));
        store.Save(Payload(3, "usage", new[] { "listing" }));
        store.Save(Payload(4, "browser", edge));
        // A second ShellStore reads the same file, which proves that every section reached disk
        // and was not only held in memory.
        var loaded = new ShellStore(FilePath).Load();
        Assert.Equal(5, loaded["revision"]!.GetValue<long>());
        Assert.Equal("一号店", Item(loaded, 0)["name"]!.GetValue<string>());
        // The saved item had no avatarIndex, so the store filled one in, and for shop 1 here it is
        // 1.
        Assert.Equal(1, Item(loaded, 0)["avatarIndex"]!.GetValue<int>());
        Assert.Equal("socks5://127.0.0.1:1080", loaded["connection"]!["proxyUrl"]!.GetValue<string>());
        Assert.Equal("""["pricing","customs"]""", loaded["favorites"]!.ToJsonString());
        Assert.Equal("""["listing"]""", loaded["usage"]!.ToJsonString());
        Assert.Equal(edge, loaded["browser"]!.GetValue<string>());
        // Five section saves leave two notifications, so not every save adds one.
        Assert.Equal(2, loaded["notifications"]!.AsArray().Count);
    }

    [Fact]
    public void RefusesAStaleRevision()
    {
        var store = new ShellStore(FilePath);
        store.Save(Payload(0, "favorites", new[] { "jit" }));
        // The first save moved the state to revision 1, so a second save that still quotes 0 gets
        // state_conflict and the favorites keep the first value.
        Assert.Equal("state_conflict", Code(() => store.Save(Payload(0, "favorites", Array.Empty<string>()))));
        Assert.Equal("""["jit"]""", store.Load()["favorites"]!.ToJsonString());
    }

    [Theory]
    [InlineData("{")]
    [InlineData("""{"version":1,"revision":0,"shops":null,"connection":{"proxyUrl":"ftp://127.0.0.1","timeoutSeconds":30},"favorites":[],"usage":[],"notifications":[]}""")]
    [InlineData("""{"version":1,"revision":0,"shops":null,"connection":{"proxyUrl":"","timeoutSeconds":30},"favorites":[],"usage":[],"notifications":[{"id":"a","title":"t","detail":"d","read":"no","createdAt":1}]}""")]
    public void CorruptFileRefusesWritesAndStaysUntouched(string content)
    {
        // The three contents are truncated JSON, a proxy with an ftp scheme, and a notification
        // whose read flag is a string instead of a boolean.
        File.WriteAllText(FilePath, content);
        var store = new ShellStore(FilePath);
        Assert.Equal("storage_corrupt", Code(() => store.Save(Payload(0, "favorites", Array.Empty<string>()))));
        Assert.Equal("storage_corrupt", Code(() => store.MarkNotificationsRead()));
        // The text on disk is compared exactly, so a refused call must neither rewrite nor
        // reformat the file.
        Assert.Equal(content, File.ReadAllText(FilePath));
    }

    /// <summary>
    /// Each case breaks one rule: an unknown section, a repeated shop id, a blank name, an
    /// over-long name, a shopId with a leading zero, an avatarIndex inside the item, a selectedId
    /// not in the items, a proxy with credentials, a timeout of 301, an unknown favorite, a
    /// repeated usage entry, a firefox path and a missing path.
    /// </summary>
    [Theory]
    [InlineData("printer", "[]")]
    [InlineData("shops", "{'items':[{'id':1,'name':'a','platform':'TEMU','shopId':'未获取','auto':false},{'id':1,'name':'b','platform':'TEMU','shopId':'未获取','auto':false}],'selectedId':1}")]
    [InlineData("shops", "{'items':[{'id':1,'name':'  ','platform':'TEMU','shopId':'未获取','auto':false}],'selectedId':1}")]
    [InlineData("shops", "{'items':[{'id':1,'name':'123456789012345678901234567890123456789012345678901234567890123456789012345678901','platform':'TEMU','shopId':'未获取','auto':false}],'selectedId':1}")]
    [InlineData("shops", "{'items':[{'id':1,'name':'a','platform':'TEMU','shopId':'012','auto':false}],'selectedId':1}")]
    [InlineData("shops", "{'items':[{'id':1,'name':'a','platform':'TEMU','shopId':'未获取','auto':false,'avatarIndex':3}],'selectedId':1}")]
    [InlineData("shops", "{'items':[{'id':1,'name':'a','platform':'TEMU','shopId':'未获取','auto':false}],'selectedId':2}")]
    [InlineData("connection", "{'proxyUrl':'http://user:pw@127.0.0.1:8080','timeoutSeconds':30}")]
    [InlineData("connection", "{'proxyUrl':'','timeoutSeconds':301}")]
    [InlineData("favorites", "['listing','paint']")]
    [InlineData("usage", "['jit','jit']")]
    [InlineData("browser", "'DIR/firefox.exe'")]
    [InlineData("browser", "'/nonexistent/chrome.exe'")]
    public void SaveRefusesInvalidSections(string section, string data)
    {
        // A real firefox.exe exists, so the firefox case is refused for its browser kind and not
        // for a missing file.
        File.WriteAllText(Path.Combine(directory, "firefox.exe"), "");
        var store = new ShellStore(FilePath);
        // The inline data uses single quotes to stay readable, and they become double quotes here;
        // DIR becomes the temp directory, so the firefox path points at the file created above.
        var payload = Payload(0, section, JsonNode.Parse(data.Replace('\'', '"').Replace("DIR", directory)));
        Assert.Equal("invalid_payload", Code(() => store.Save(payload)));
        // No state file appears, so a bad payload is refused before anything is written, even on a
        // first save.
        Assert.False(File.Exists(FilePath));
    }

    [Fact]
    public void SelectShopNeedsTheBrowserForASiblingShop()
    {
        // Shops 2 and 3 are owned by shop 1 in accountShopOwners, shop 3 is hidden, and shop 4 has
        // no owner and keeps the default mall; shop 1 starts selected.
        var store = Store($"{Shop(1, "111")},{Shop(2, "222")},{Shop(3, "333", true)},{Shop(4)}", 1,
            ""","accountShopOwners":{"2":1,"3":1}""");
        // Switching to sibling shop 2 is refused when there is no map, and also when the map
        // reports mall 111 for owner 1, which is not shop 2's mall 222.
        Assert.Equal("shop_switch_browser", Code(() => store.SelectShop(2)));
        Assert.Equal("shop_switch_browser", Code(() => store.SelectShop(2, new Dictionary<int, string> { [1] = "111" })));
        // Hidden shop 3 is not_found even though the map reports its mall, so a hidden shop cannot
        // be selected.
        Assert.Equal("not_found", Code(() => store.SelectShop(3, new Dictionary<int, string> { [1] = "333" })));
        // With the map reporting 222 for owner 1, the switch to shop 2 succeeds, and shop 4, which
        // has no owner, needs no map.
        Assert.Equal(2, store.SelectShop(2, new Dictionary<int, string> { [1] = "222" })["shops"]!["selectedId"]!.GetValue<int>());
        Assert.Equal(4, store.SelectShop(4)["shops"]!["selectedId"]!.GetValue<int>());
    }

    [Fact]
    public void SyncAccountShopsAddsTheAccountsMalls()
    {
        var store = Store(Shop(1), 1);
        // The four remote malls are a named mall 100, id "0", a mall 200 with a blank name, and a
        // repeat of 100, and only 100 and 200 are kept.
        var remote = JsonNode.Parse("""[{"id":"100","name":"甲店","managementMode":"full"},{"id":"0"},{"id":"200","name":" "},{"id":"100","name":"重复"}]""")!.AsArray();
        // Trace: shop 1 had no mall, so it takes mall 100 with its name and mode. Mall 200 becomes
        // new shop 2, named from its id, with platformOrder 1 and sessionShopId 1, and the
        // revision goes from 5 to 6.
        var state = store.SyncAccountShops(1, null, remote);
        Assert.Equal(6, state["revision"]!.GetValue<long>());
        Assert.Equal(2, state["shops"]!["items"]!.AsArray().Count);
        Assert.Equal("100", Item(state, 0)["shopId"]!.GetValue<string>());
        Assert.Equal("甲店", Item(state, 0)["platformShopName"]!.GetValue<string>());
        Assert.Equal("full", Item(state, 0)["managementMode"]!.GetValue<string>());
        Assert.Equal(2, Item(state, 1)["id"]!.GetValue<int>());
        Assert.Equal("200", Item(state, 1)["shopId"]!.GetValue<string>());
        Assert.Equal("店铺 200", Item(state, 1)["name"]!.GetValue<string>());
        Assert.Equal(1, Item(state, 1)["platformOrder"]!.GetValue<int>());
        Assert.Equal(1, Item(state, 1)["sessionShopId"]!.GetValue<int>());
        // Syncing the same list again changes nothing, so the revision stays at 6.
        Assert.Equal(6, store.SyncAccountShops(1, null, remote)["revision"]!.GetValue<long>());
        // A non-null second argument is refused with state_conflict, and a list whose only mall is
        // unusable gives account_empty.
        Assert.Equal("state_conflict", Code(() => store.SyncAccountShops(1, JsonValue.Create("login"), remote)));
        Assert.Equal("account_empty", Code(() => store.SyncAccountShops(1, null, [new JsonObject { ["id"] = "x" }])));
    }

    [Fact]
    public void NotificationsKeepTheNewestHundredAndAreMarkedRead()
    {
        // n0 has createdAt 1000 and n99 has 901, so n0 is the newest of the hundred seeded notes.
        var old = string.Join(",", Enumerable.Range(0, 100).Select(i =>
            $$"""{"id":"n{{i}}","title":"旧","detail":"d","read":false,"createdAt":{{1000 - i}}}"""));
        var store = Store(Shop(1), 1, notifications: $"[{old}]");
        // The connection save puts its note first, and to stay at 100 the oldest, n99, is dropped,
        // leaving n0 at index 1 and n98 last.
        var notes = store.Save(Payload(5, "connection", new { proxyUrl = "", timeoutSeconds = 60 }))["notifications"]!.AsArray();
        Assert.Equal(100, notes.Count);
        Assert.Equal("连接偏好已保存", notes[0]!["title"]!.GetValue<string>());
        Assert.Equal("n0", notes[1]!["id"]!.GetValue<string>());
        Assert.Equal("n98", notes[99]!["id"]!.GetValue<string>());
        var read = store.MarkNotificationsRead();
        Assert.All(read["notifications"]!.AsArray(), note => Assert.True(note!["read"]!.GetValue<bool>()));
        // The revision goes from 5 to 6 for the save and from 6 to 7 for marking notes read.
        Assert.Equal(7, store.Load()["revision"]!.GetValue<long>());
    }

    [Fact]
    public void SaveShopAppearanceOverridesNameAvatarAndMode()
    {
        // The catalog gives shop 1 the managementMode full, which comes back once the mode
        // override is cleared.
        var store = Store(Shop(1), 1, ""","accountShopCatalog":{"1":{"order":0,"name":"甲","managementMode":"full"}}""");
        // The arguments are revision, shop id, name, hidden, avatar index and management mode, and
        // each shows up on the loaded item.
        store.SaveShopAppearance(5, 1, "新名", true, 5, "semi");
        var shop = Item(store.Load(), 0);
        Assert.Equal("新名", shop["name"]!.GetValue<string>());
        Assert.True(shop["hidden"]!.GetValue<bool>());
        Assert.Equal(5, shop["avatarIndex"]!.GetValue<int>());
        Assert.Equal("semi", shop["managementMode"]!.GetValue<string>());
        // Avatar 12 is refused with invalid_avatar, and a refused call does not advance the
        // revision, so the next call quotes 6 again.
        Assert.Equal("invalid_avatar", Code(() => store.SaveShopAppearance(6, 1, "新名", false, 12)));
        // A null avatar and an empty mode clear the overrides: the avatar becomes 27 and the mode
        // goes back to the catalog's full.
        store.SaveShopAppearance(6, 1, "新名", false, null, "");
        shop = Item(store.Load(), 0);
        Assert.Equal(27, shop["avatarIndex"]!.GetValue<int>());
        Assert.Equal("full", shop["managementMode"]!.GetValue<string>());
    }
}
