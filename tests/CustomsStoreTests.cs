/*
 * Tests CustomsStore through JSON requests that carry an operation, a revision and data, and check
 * what load and save return and what they leave on disk. A load gives back the data and a
 * revision, and a save is accepted only with the revision from the latest load. A save with a
 * stale revision or with invalid templates is refused and changes nothing on disk. A pending.json
 * left over from an interrupted save is applied on the next load.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace ObtaRix.Desktop;

public class CustomsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty temporary
    /// folder, which Dispose deletes.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("obtarix-customs-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// The config is the same in every call: `new JsonArray(7)` gives the one-element array [7],
    /// and temp_id is 7.
    /// </summary>
    private static JsonObject Data(string templates) => new()
    {
        ["templates"] = JsonNode.Parse(templates),
        ["config"] = new JsonObject { ["temp_ids"] = new JsonArray(7), ["temp_id"] = 7 }
    };

    /// <summary>
    /// Each call builds a new store on the same folder. A revision left as null is sent as a JSON
    /// null.
    /// </summary>
    private JsonObject Execute(string operation, string? revision = null, JsonObject? data = null) =>
        new CustomsStore(directory).Execute(new JsonObject { ["operation"] = operation, ["revision"] = revision, ["data"] = data });

    [Fact]
    public void SavesAndLoadsTemplatesWithRevision()
    {
        var empty = Execute("load");
        // An empty folder loads as empty templates with a default config.
        Assert.Equal("""{"templates":[],"config":{"temp_ids":[],"temp_id":null,"use_material_img_url":false}}""", empty["data"]!.ToJsonString());
        var saved = Execute("save", empty["revision"]!.GetValue<string>(), Data("""[{"temp_id":7,"name":"棉T"}]"""));
        var loaded = Execute("load");
        Assert.Equal(saved["data"]!.ToJsonString(), loaded["data"]!.ToJsonString());
        Assert.Equal(saved["revision"]!.GetValue<string>(), loaded["revision"]!.GetValue<string>());
        // A save must change the revision, or a stale writer could not be told apart from a
        // current one.
        Assert.NotEqual(empty["revision"]!.GetValue<string>(), loaded["revision"]!.GetValue<string>());
    }

    [Fact]
    public void RefusesAStaleRevision()
    {
        var stale = Execute("load")["revision"]!.GetValue<string>();
        Execute("save", stale, Data("""[{"temp_id":1,"name":"甲"}]"""));
        // The first save has already moved the revision past `stale`, so the second save must
        // throw.
        Assert.Throws<InvalidOperationException>(() => Execute("save", stale, Data("[]")));
        Assert.Equal("甲", Execute("load")["data"]!["templates"]![0]!["name"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("""[{"temp_id":1,"name":"甲"},{"temp_id":1,"name":"乙"}]""")]
    [InlineData("""[{"temp_id":1,"name":" "}]""")]
    [InlineData("""[{"temp_id":-1,"name":"甲"}]""")]
    public void RefusesInvalidTemplates(string templates)
    {
        var revision = Execute("load")["revision"]!.GetValue<string>();
        Assert.Throws<InvalidDataException>(() => Execute("save", revision, Data(templates)));
        // A rejected save writes nothing at all, including any pending file.
        Assert.Empty(Directory.GetFiles(directory));
    }

    [Fact]
    public void ReplaysALeftoverPendingSave()
    {
        // These two files look like a save that was interrupted: the old template list is still on
        // disk, and pending.json holds the newer data.
        File.WriteAllText(Path.Combine(directory, "suit_property_v2temp_list.json"), """[{"temp_id":1,"name":"旧"}]""");
        File.WriteAllText(Path.Combine(directory, "pending.json"), Data("""[{"temp_id":2,"name":"新"}]""").ToJsonString());
        var loaded = Execute("load");
        Assert.Equal(2, loaded["data"]!["templates"]![0]!["temp_id"]!.GetValue<int>());
        Assert.Equal(7, loaded["data"]!["config"]!["temp_id"]!.GetValue<int>());
        Assert.False(File.Exists(Path.Combine(directory, "pending.json")));
    }
}
