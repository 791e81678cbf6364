/*
 * Loads and saves the customs template list and its config as two JSON files in one directory,
 * under a cross-process named mutex. Each result carries a revision hash of the combined data, and
 * a save must send back the revision it loaded or it is rejected. A save is first written whole to
 * pending.json, then each file is replaced atomically, and pending.json is deleted last. A
 * pending.json left by an interrupted save is replayed at the start of the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace ObtaRix.Desktop;

/// <summary>AppData 中由 WPF 独占打开、原子写入并带修订号的清关模板文件。</summary>
internal sealed class CustomsStore(string directory)
{
    private string FilePath(string name) => Path.Combine(directory, name);
    private const string Templates = "suit_property_v2temp_list.json";
    private const string Config = "suit_property_v2config.json";

    /// <summary>
    /// The hash covers the serialized text, so changed key order or formatting changes the revision
    /// even when the content means the same.
    /// </summary>
    private static string Revision(JsonObject data)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data.ToJsonString())));

    internal JsonObject Execute(JsonObject request)
    {
        using var owner = new Mutex(false, @"Local\ObtaRix.CustomsFiles");
        // Waits at most 10 seconds before throwing; an abandoned mutex counts as acquired.
        try { if (!owner.WaitOne(TimeSpan.FromSeconds(10))) throw new IOException("清关模板文件正在保存，请稍后重试。"); }
        catch (AbandonedMutexException) { }
        try
        {
            // Finishing an interrupted save before reading keeps the two files from coming from
            // different saves.
            if (File.Exists(FilePath("pending.json")))
            {
                var pending = JsonNode.Parse(File.ReadAllText(FilePath("pending.json")))
                    as JsonObject ?? throw new InvalidDataException("清关模板恢复文件损坏，已停止写入。");
                Validate(pending);
                Commit(pending);
            }
            var current = new JsonObject
            {
                ["templates"] = File.Exists(FilePath(Templates)) ? JsonNode.Parse(File.ReadAllText(FilePath(Templates))) : new JsonArray(),
                ["config"] = File.Exists(FilePath(Config)) ? JsonNode.Parse(File.ReadAllText(FilePath(Config))) : new JsonObject
                {
                    ["temp_ids"] = new JsonArray(),
                    ["temp_id"] = null,
                    ["use_material_img_url"] = false
                }
            };
            Validate(current);
            var operation = request["operation"]?.ToString();
            if (operation == "save")
            {
                // A missing revision compares as null, so it never matches and the save is
                // refused.
                if (request["revision"]?.ToString() != Revision(current)) throw new InvalidOperationException("清关模板已在其他窗口修改，请刷新后重试。");
                var submitted = request["data"] as JsonObject ?? throw new InvalidDataException("缺少模板内容。");
                Validate(submitted);
                Directory.CreateDirectory(directory);
                AtomicWrite("pending.json", submitted.ToJsonString());
                Commit(submitted);
                // Cloned because the submitted node still belongs to the request tree, and a
                // JsonNode with a parent cannot be added to the response object.
                current = (JsonObject)submitted.DeepClone();
            }
            else if (operation != "load") throw new InvalidDataException("未知模板文件操作。");
            return new JsonObject { ["data"] = current, ["revision"] = Revision(current), ["directory"] = directory };
        }
        finally { owner.ReleaseMutex(); }
    }

    /// <summary>
    /// Templates must be an array of objects, each with a unique non-negative long temp_id and a
    /// non-blank name; ids 1, 2, 1 fail on the second 1.
    /// </summary>
    private static void Validate(JsonObject data)
    {
        if (data["templates"] is not JsonArray templates || data["config"] is not JsonObject config)
            throw new InvalidDataException("清关模板或配置文件损坏，已停止写入。");
        var ids = new HashSet<long>();
        foreach (var node in templates)
        {
            if (node is not JsonObject item || item["temp_id"] is not JsonValue identity ||
                !identity.TryGetValue<long>(out var id) || id < 0 || !ids.Add(id) ||
                item["name"] is not JsonValue nameValue || !nameValue.TryGetValue<string>(out var name) ||
                string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("清关模板名称或 ID 无效。");
        }
        // An absent or null temp_ids passes; any other non-array value fails.
        if (config["temp_ids"] is not null and not JsonArray) throw new InvalidDataException("清关多选配置无效。");
    }

    private void AtomicWrite(string name, string content)
    {
        using (var stream = new FileStream(FilePath(name + ".tmp"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(content);
            stream.Write(bytes);
            // Flushing to disk before the rename keeps the move from exposing unwritten content.
            stream.Flush(true);
        }
        File.Move(FilePath(name + ".tmp"), FilePath(name), true);
    }

    private void Commit(JsonObject data)
    {
        // A crash between these two writes leaves pending.json in place, and the next call replays
        // it.
        AtomicWrite(Templates, data["templates"]!.ToJsonString());
        AtomicWrite(Config, data["config"]!.ToJsonString());
        File.Delete(FilePath("pending.json"));
    }
}
