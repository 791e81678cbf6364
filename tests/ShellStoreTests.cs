using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace ObtaRix.Desktop;

public class ShellStoreTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("obtarix-shell-").FullName;
    private string FilePath => Path.Combine(directory, "shell-state.json");

    public void Dispose() => Directory.Delete(directory, true);

    private static JsonElement Payload(long revision, string section, object data) =>
        JsonSerializer.SerializeToElement(new { revision, section, data });

    [Fact]
    public void SavesEachSectionAndLoadsItBack()
    {
        var store = new ShellStore(FilePath);
        var state = store.Save(Payload(0, "shops", new { items = new[] { new { id = 1, name = "一号店", platform = "TEMU", shopId = "12345", auto = false } }, selectedId = 1 }));
        state = store.Save(Payload(1, "connection", new { proxyUrl = "socks5://127.0.0.1:1080", timeoutSeconds = 20 }));
        state = store.Save(Payload(2, "favorites", new[] { "pricing", "customs" }));
        var loaded = new ShellStore(FilePath).Load();
        Assert.Equal(3, loaded["revision"]!.GetValue<long>());
        Assert.Equal("一号店", loaded["shops"]!["items"]![0]!["name"]!.GetValue<string>());
        Assert.Equal(27, loaded["shops"]!["items"]![0]!["avatarIndex"]!.GetValue<int>());
        Assert.Equal("socks5://127.0.0.1:1080", loaded["connection"]!["proxyUrl"]!.GetValue<string>());
        Assert.Equal(2, loaded["notifications"]!.AsArray().Count);
    }
}
