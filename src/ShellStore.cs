/*
 * Keeps the shell's settings in one versioned JSON file that is always read in full and written
 * back whole. Each write entry point takes a machine-local named mutex through WriteLocked,
 * rereads the file with ReadState, checks the revision or login the caller last saw, edits the
 * JsonObject and hands it to Commit. Commit bumps the revision, writes a temp file and moves it
 * over the original. Callers get PublicState's copy, which adds derived per-shop fields and leaves
 * out the private per-shop maps. Shop login details are stored per shop id as Base64 of data
 * protected for the current Windows user.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Security.Cryptography;

namespace ObtaRix.Desktop;

internal sealed partial class ShellStore(string filePath)
{
    private static readonly HashSet<string> Tools =
        ["listing", "compliance", "pricing", "confirm", "activity", "promotion", "jit", "regions", "customs"];

    /// <summary>
    /// Reads without taking the mutex and can throw storage_corrupt just as ReadState does.
    /// </summary>
    public JsonObject Load() => PublicState(ReadState());

    /// <summary>
    /// A chosen index in an allowed band wins; otherwise the id cycles through 1–8 for Edge or
    /// 27–50 for other browsers. For example, id 10 gives 1 + 9 % 8 = 2 with Edge and 27 + 9 % 24 =
    /// 36 without.
    /// </summary>
    internal static int ShopAvatarIndex(int id, bool edge, int? chosen) =>
        HasShopAvatar(chosen)
            ? chosen!.Value
            : edge ? 1 + (id - 1) % 8 : 27 + (id - 1) % 24;

    /// <summary>
    /// Two bands are allowed, 1–8 and 27–50; null matches neither.
    /// </summary>
    private static bool HasShopAvatar(int? index) =>
        index is >= 1 and <= 8 or >= 27 and <= 50;

    /// <summary>
    /// Works on a deep clone and reads lookups from the untouched source, so the private maps
    /// removed at the end are still available inside the loop.
    /// </summary>
    private static JsonObject PublicState(JsonObject source)
    {
        var state = (JsonObject)source.DeepClone();
        // configuredShopIds lists the string keys of shopLogins, that is, the ids of shops that
        // have saved login details.
        if (source["shopLogins"] is JsonObject logins)
            state["configuredShopIds"] = JsonSerializer.SerializeToNode(logins.Select(x => x.Key).ToArray());
        if (state["shops"]?["items"] is JsonArray shops)
            foreach (var node in shops.OfType<JsonObject>())
            {
                var id = node["id"]!.GetValue<int>();
                JsonObject details;
                // Login details that cannot be decrypted count as empty, so one unreadable entry
                // does not stop the whole state from loading.
                try { details = ShopDetails(source["shopLogins"]?[id.ToString()]); }
                catch (CryptographicException) { details = []; }
                var browserPath = details["browserPath"]?.GetValue<string>();
                // A shop without its own browser path falls back to the global browser setting,
                // and the Edge choice is made by comparing the executable's file name without
                // regard to case.
                if (string.IsNullOrEmpty(browserPath)) browserPath = source["browser"]?.GetValue<string>();
                node["avatarIndex"] = ShopAvatarIndex(
                    id,
                    string.Equals(Path.GetFileName(browserPath), "msedge.exe", StringComparison.OrdinalIgnoreCase),
                    SavedAvatar(source, id, details));
                // Shops that share a session root get the same accountKey, which groups them under
                // one account.
                var sessionId = SessionShopId(source, id);
                node["sessionShopId"] = sessionId;
                node["accountKey"] = $"account-{sessionId}";
                // The platform catalog sets the mode first, and a local mode saved through
                // SaveShopAppearance then overrides it, so these two steps must stay in this
                // order.
                if (source["accountShopCatalog"]?[id.ToString()] is JsonObject catalog)
                {
                    node["platformOrder"] = catalog["order"]?.DeepClone();
                    node["platformShopName"] = catalog["name"]?.DeepClone();
                    node["managementMode"] = catalog["managementMode"]?.DeepClone();
                }
                if (source["shopManagementModes"]?[id.ToString()] is JsonValue localMode)
                    node["managementMode"] = localMode.DeepClone();
            }
        // These maps hold encrypted logins and other internal per-shop data, so they never leave
        // the store.
        state.Remove("shopLogins");
        state.Remove("accountShopOwners");
        state.Remove("accountShopCatalog");
        state.Remove("shopAvatars");
        state.Remove("shopManagementModes");
        return state;
    }

    /// <summary>
    /// An owner entry is honoured only if it is a positive int naming a shop that still exists. For
    /// example, with owners {"5": 2}, shop 5 resolves to 2 while shop 2 exists and to 5 once it is
    /// gone.
    /// </summary>
    internal static int SessionShopId(JsonObject state, int id)
    {
        if (state["accountShopOwners"]?[id.ToString()] is JsonValue value &&
            value.TryGetValue<int>(out var root) &&
            root > 0 &&
            state["shops"]?["items"]?.AsArray().Any(shop => shop?["id"]?.GetValue<int>() == root) == true)
            return root;
        return id;
    }

    /// <summary>
    /// Candidates are the non-hidden shops whose session root is owner. The shop whose shopId
    /// matches the mall open in the browser wins, then the selected id, then previous, then owner,
    /// else 0. For example, with candidates 2 and 7, selected 9, previous 7 and no mall match, the
    /// result is 7.
    /// </summary>
    internal static int OnlineShopId(JsonObject state, int owner, string browserMall, int previous)
    {
        var locals = state["shops"]?["items"]?.AsArray().OfType<JsonObject>()
            .Where(s => s["hidden"]?.GetValue<bool>() != true && SessionShopId(state, s["id"]!.GetValue<int>()) == owner)
            .ToArray() ?? [];
        var selected = state["shops"]?["selectedId"]?.GetValue<int>() ?? 0;
        if (!string.IsNullOrEmpty(browserMall) &&
            locals.FirstOrDefault(s => s["shopId"]?.ToString() == browserMall) is { } browsed)
            return browsed["id"]!.GetValue<int>();
        var ids = locals.Select(s => s["id"]!.GetValue<int>()).ToArray();
        return ids.Contains(selected) ? selected : ids.Contains(previous) ? previous : ids.Contains(owner) ? owner : 0;
    }

    /// <summary>
    /// A key in shopAvatars wins even when its value is null, which then means the default avatar.
    /// Only a missing key falls back to the avatar inside the decrypted details.
    /// </summary>
    internal static int? SavedAvatar(JsonObject state, int id, JsonObject details) =>
        state["shopAvatars"] is not JsonObject avatars || !avatars.ContainsKey(id.ToString())
            ? details["avatarIndex"]?.GetValue<int>()
            : avatars[id.ToString()]?.GetValue<int>();

    /// <summary>
    /// Merges the mall list the platform returned for an account into the local shops of that
    /// owner's session. It is refused if the owner shop is gone or if its stored login differs from
    /// the one the caller synced with.
    /// </summary>
    internal JsonObject SyncAccountShops(int owner, JsonNode? expectedLogin, JsonArray remote) => WriteLocked(
        () =>
    {
        var next = ReadState();
        var shops = next["shops"]!.AsObject();
        var localShops = shops["items"]!.AsArray();
        var currentOwner = localShops.FirstOrDefault(shop => shop is not null && shop["id"]?.GetValue<int>() == owner) ??
                           throw new ShellException("not_found", "账号对应的店铺已移除。");
        var login = next["shopLogins"]?[owner.ToString()];
        if (!JsonNode.DeepEquals(login, expectedLogin))
            throw new ShellException("state_conflict", "账号设置已变化，请重新同步店铺。");
        var locals = localShops.OfType<JsonObject>()
            .Where(shop => shop["platform"]?.ToString() == "TEMU" && SessionShopId(next, shop["id"]!.GetValue<int>()) == owner)
            .ToArray();
        // Only valid mall ids are kept, duplicates keep their first occurrence, and the remote
        // order is kept because it becomes the catalog order.
        var incoming = remote.OfType<JsonObject>()
            .Select(shop => (id: shop["id"]?.ToString(), name: shop["name"]?.ToString(), mode: shop["managementMode"]?.ToString()))
            .Where(shop => IsMallId(shop.id))
            .DistinctBy(shop => shop.id)
            .ToArray();
        if (incoming.Length == 0)
            throw new ShellException("account_empty", "当前账号没有返回可用店铺。");
        var before = next.DeepClone();
        // An owner shop with no real mall id takes the first remote mall, unless a local shop
        // already has it. This runs before byMall is built, so that if the owner is among locals
        // it is keyed under that mall and no duplicate shop is added.
        if (!IsMallId(currentOwner["shopId"]?.ToString()) &&
            !locals.Any(shop => shop["shopId"]?.ToString() == incoming[0].id))
            currentOwner["shopId"] = incoming[0].id;
        var byMall = locals.GroupBy(shop => shop["shopId"]!.ToString()).ToDictionary(group => group.Key, group => group.First());
        var added = incoming.Where(shop => !byMall.ContainsKey(shop.id!)).ToArray();
        // Caps the local list at 200 shops, counting the ones about to be added.
        if (localShops.Count + added.Length > 200)
            throw new ShellException("invalid_payload", "本机店铺已超过可保存数量。");
        var ownersMap = next["accountShopOwners"] as JsonObject ?? (JsonObject)(next["accountShopOwners"] = new JsonObject());
        // Starting from the larger of lastShopId and the highest current id keeps removed ids from
        // being reused. The list is never empty here because currentOwner was found in it.
        var next_id = Math.Max(next["lastShopId"]?.GetValue<int>() ?? 0, localShops.Max(shop => shop!["id"]!.GetValue<int>()));
        foreach (var shop in added)
        {
            // checked makes an id overflow throw instead of wrapping to a negative id.
            next_id = checked(next_id + 1);
            var node = new JsonObject
            {
                ["id"] = next_id,
                ["name"] = StoreName(shop.id!, shop.name!),
                ["platform"] = "TEMU",
                ["shopId"] = shop.id,
                ["auto"] = false,
            };
            localShops.Add(node);
            byMall.Add(shop.id!, node);
            // Each new shop joins the owner's session and gets its own copy of the owner's
            // encrypted login.
            ownersMap[next_id.ToString()] = owner;
            if (login is not null)
                ((JsonObject)next["shopLogins"]!)[next_id.ToString()] = login.DeepClone();
        }
        if (added.Length > 0) next["lastShopId"] = next_id;
        var catalog = next["accountShopCatalog"] as JsonObject ??
                      (JsonObject)(next["accountShopCatalog"] = new JsonObject());
        // Every local catalog entry of this session is cleared, then rebuilt from incoming. Shops
        // the platform no longer lists are left without one. For example, incoming [A, B] gives
        // the shop of A order 0 and the shop of B order 1.
        foreach (var shop in locals) catalog.Remove(shop["id"]!.ToString());
        for (var index = 0; index < incoming.Length; index++)
        {
            var shop = incoming[index];
            var order = new JsonObject { ["order"] = index, ["name"] = StoreName(shop.id!, shop.name!) };
            // Only the modes full and semi are recorded; any other value leaves the mode out.
            if (shop.mode is "full" or "semi") order["managementMode"] = shop.mode;
            catalog[byMall[shop.id!]["id"]!.ToString()] = order;
        }
        // If the selected shop belonged to this session and lost its catalog entry, selection
        // moves to the shop holding the first remote mall.
        var selected = shops["selectedId"]!.GetValue<int>();
        if (locals.Any(shop => shop["id"]!.GetValue<int>() == selected) &&
            catalog[selected.ToString()] is null)
            shops["selectedId"] = byMall[incoming[0].id!]["id"]!.GetValue<int>();
        Validate("shops", shops);
        // When nothing changed, nothing is written, so the revision other windows hold stays
        // valid.
        return JsonNode.DeepEquals(before, next) ? PublicState(next) : Commit(next);
    });

    /// <summary>
    /// Drops control characters, keeps at most 80 characters, then trims. For example, "  Shop"
    /// with a trailing newline gives "Shop". An empty result falls back to a default label followed
    /// by the mall id.
    /// </summary>
    private static string StoreName(string id, string source)
    {
        var name = new string((source ?? "").Where(c => !char.IsControl(c)).Take(80).ToArray()).Trim();
        return name.Length == 0 ? "店铺 " + id : name;
    }

    /// <summary>
    /// Accepts 1 to 19 decimal digits with no leading zero, so "0" and "0123" fail. \z also rejects
    /// a trailing newline.
    /// </summary>
    internal static bool IsMallId(string? id) =>
        id is not null && System.Text.RegularExpressions.Regex.IsMatch(id, @"\A[1-9]\d{0,18}\z");

    /// <summary>
    /// With no file, this returns a fresh state at revision 0 with shops unset. An existing file
    /// must be at most 2,097,152 bytes, have version 1 and a non-negative revision, and pass the
    /// section and notification checks. Any of the listed exceptions becomes storage_corrupt, so no
    /// caller goes on to write over a file it could not read.
    /// </summary>
    internal JsonObject ReadState()
    {
        JsonObject state;
        if (File.Exists(filePath))
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length > 2_097_152) throw new JsonException();
                using var stream = OpenWithRetry(filePath);
                state = JsonNode.Parse(stream) as JsonObject ?? throw new JsonException();
                // The pattern is not >= 0 also matches a missing revision, so a file without one
                // is rejected.
                if (state["version"]?.GetValue<int>() != 1 ||
                    state["revision"]?.GetValue<long>() is not >= 0) throw new JsonException();
                foreach (var name in new[] { "shops", "connection", "favorites", "usage", "browser" })
                    if (state[name] is not null) Validate(name, state[name]);
                if (state["connection"] is null || state["favorites"] is null || state["usage"] is null ||
                    state["notifications"] is not JsonArray notifications || notifications.Count > 100)
                    throw new JsonException();
                foreach (var notification in notifications)
                {
                    Text(notification?["id"], 100);
                    Text(notification?["title"], 200);
                    Text(notification?["detail"], 1000);
                    // The value read is discarded; the call only fails when read is absent or not
                    // a boolean.
                    notification!["read"]!.GetValue<bool>();
                    if (notification["createdAt"]!.GetValue<long>() <= 0) throw new JsonException();
                }
            }
            catch (Exception ex) when (
                ex is JsonException or InvalidOperationException or ShellException or
                FormatException or NullReferenceException or OverflowException)
            {
                throw new ShellException("storage_corrupt", "本地配置文件损坏，已停止写入以保护原数据。");
            }
        }
        else
            state = new JsonObject
            {
                ["version"] = 1,
                ["revision"] = 0L,
                ["shops"] = null,
                ["connection"] = new JsonObject { ["proxyUrl"] = "", ["timeoutSeconds"] = 30 },
                ["favorites"] = new JsonArray(),
                ["usage"] = new JsonArray(),
                ["workspace"] = null,
                ["notifications"] = new JsonArray(),
            };
        return state;
    }

    /// <summary>
    /// Retries up to five times while the file still exists, waiting 40, 80, 120, 160 and 200 ms. A
    /// sixth failure, or a file that has vanished, lets the IOException through, and ReadState does
    /// not turn it into storage_corrupt. The share flags let other processes write, replace or
    /// delete the file while it is open.
    /// </summary>
    private static FileStream OpenWithRetry(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (IOException) when (attempt < 5 && File.Exists(path))
            {
                Thread.Sleep(40 * (attempt + 1));
            }
        }
    }

    /// <summary>
    /// The Local\ mutex serialises writers across processes in the same session. An abandoned mutex
    /// is still acquired, so the write goes ahead. The delegate runs on the same thread, which
    /// ReleaseMutex needs.
    /// </summary>
    private static JsonObject WriteLocked(Func<JsonObject> write)
    {
        using var gate = new Mutex(false, @"Local\ObtaRix.ShellStore");
        try { gate.WaitOne(); }
        catch (AbandonedMutexException) { }
        try { return write(); }
        finally { gate.ReleaseMutex(); }
    }

    public JsonObject Save(JsonElement payload) => WriteLocked(() => SaveCore(payload));

    /// <summary>
    /// Unknown or hidden shops count as not found, and choosing the shop that is already selected
    /// writes nothing. Moving into or within a shared session needs browserMalls to show the
    /// browser for that root is on the target's mall. For example, with shop 3 selected and target
    /// 5 owned by 3, the root is 3, so browserMalls[3] must equal shop 5's shopId.
    /// </summary>
    internal JsonObject SelectShop(int id, IReadOnlyDictionary<int, string>? browserMalls = null) => WriteLocked(
        () =>
    {
        var state = ReadState();
        var shops = state["shops"]?.AsObject();
        var shop = shops?["items"]?.AsArray().FirstOrDefault(item => item?["id"]?.GetValue<int>() == id)
            ?? throw new ShellException("not_found", "店铺不存在。");
        if (shops is null || shop["hidden"]?.GetValue<bool>() == true)
            throw new ShellException("not_found", "店铺不存在。");
        var selected = shops["selectedId"]!.GetValue<int>();
        if (selected == id) return PublicState(state);
        var root = SessionShopId(state, id);
        if (root != id || root == SessionShopId(state, selected))
        {
            if (browserMalls is null || !browserMalls.TryGetValue(root, out var activeMall) ||
                !IsMallId(activeMall) || activeMall != shop["shopId"]?.ToString())
                throw new ShellException("shop_switch_browser", "TEMU 尚未确认目标店铺，无法切换。");
        }
        shops["selectedId"] = id;
        return Commit(state);
    });

    /// <summary>
    /// The payload carries revision, section, data and, optionally, cleanExamples. The revision
    /// must equal the stored one exactly, otherwise state_conflict is thrown. Data that is JSON
    /// null is rejected, and a browser section must name an existing file.
    /// </summary>
    private JsonObject SaveCore(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw new ShellException("invalid_payload", "配置必须为对象。");
        var state = ReadState();
        if (!payload.TryGetProperty("revision", out var revision) ||
            revision.ValueKind != JsonValueKind.Number ||
            !revision.TryGetInt64(out var expected) ||
            expected != state["revision"]!.GetValue<long>())
            throw new ShellException("state_conflict", "配置已被其他窗口修改，请重新打开面板后重试。");
        if (!payload.TryGetProperty("section", out var sectionElement) ||
            sectionElement.ValueKind != JsonValueKind.String ||
            !payload.TryGetProperty("data", out var dataElement))
            throw new ShellException("invalid_payload", "缺少配置分区或数据。");
        var section = sectionElement.GetString()!;
        var data = JsonNode.Parse(dataElement.GetRawText()) ??
                   throw new ShellException("invalid_payload", "配置不能为空。");
        Validate(section, data);
        if (section == "browser" && !File.Exists(data.GetValue<string>()))
            throw new ShellException("invalid_payload", "找不到该浏览器程序，请重新选择。");
        var cleanExamples = section == "shops" && payload.TryGetProperty("cleanExamples", out var cleanFlag) &&
                            cleanFlag.ValueKind == JsonValueKind.True;
        // Clearing example shops removes earlier shop-saved notices, matched by their title, and
        // no new notice is added.
        if (cleanExamples && data["items"]!.AsArray().Count == 0 &&
            state["shops"]?["items"] is JsonArray { Count: > 0 })
        {
            var notifications = state["notifications"]!.AsArray();
            foreach (var n in notifications.Where(n => n?["title"]?.GetValue<string>() == "店铺配置已保存").ToArray())
                notifications.Remove(n);
        }
        // A shop missing from the new data loses every per-shop private entry; a shop whose mall
        // id changed loses only its catalog entry. lastShopId rises to the highest old id, so
        // later ids never reuse a removed one. Duplicate ids in data make ToDictionary throw.
        if (section == "shops" && state["shops"]?["items"] is JsonArray old)
        {
            var fresh = data["items"]!.AsArray().ToDictionary(s => s!["id"]!.GetValue<int>());
            foreach (var shop in old!)
            {
                var oldId = shop!["id"]!.GetValue<int>();
                if (!fresh.TryGetValue(oldId, out var next))
                {
                    (state["shopLogins"] as JsonObject)?.Remove(oldId.ToString());
                    (state["accountShopOwners"] as JsonObject)?.Remove(oldId.ToString());
                    (state["accountShopCatalog"] as JsonObject)?.Remove(oldId.ToString());
                    (state["shopAvatars"] as JsonObject)?.Remove(oldId.ToString());
                    (state["shopManagementModes"] as JsonObject)?.Remove(oldId.ToString());
                }
                else if (next?["shopId"]?.ToString() != shop["shopId"]?.ToString())
                    (state["accountShopCatalog"] as JsonObject)?.Remove(oldId.ToString());
                if (oldId > (state["lastShopId"]?.GetValue<int>() ?? 0)) state["lastShopId"] = oldId;
            }
        }
        state[section] = data;
        // The is pattern covers both section names, so this reads as not cleanExamples and section
        // being shops or connection. The new notice goes first, and trimming keeps the 100 newest,
        // which is the limit ReadState checks.
        if (!cleanExamples && section is "shops" or "connection")
        {
            var notifications = (JsonArray)state["notifications"]!;
            notifications.Insert(0, new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["title"] = section == "shops" ? "店铺配置已保存" : "连接偏好已保存",
                ["detail"] = "已保存到本机，未执行平台授权或业务操作。",
                ["read"] = false,
                ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            while (notifications.Count > 100) notifications.RemoveAt(notifications.Count - 1);
        }
        return Commit(state);
    }

    public JsonObject MarkNotificationsRead() => WriteLocked(MarkReadCore);

    private JsonObject MarkReadCore()
    {
        var state = ReadState();
        // Commits even when every notification was already read, so the revision still moves on.
        foreach (var note in (JsonArray)state["notifications"]!) note!["read"] = true;
        return Commit(state);
    }

    /// <summary>
    /// Reports only whether any network interface is up; account and session are always false.
    /// </summary>
    public static object CheckConnection()
    {
        var available = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

        return new
        {
            network = available,
            account = false,
            session = false,
            checkedAt = DateTimeOffset.UtcNow,
            message = "此处检测本机网络。请在商品上传窗口校验目标店铺的发品授权。",
        };
    }

    /// <summary>
    /// Callers must hold the mutex because the temp name is fixed. Flush(true) pushes the bytes to
    /// disk before the move replaces the file. If the move fails, the finally block deletes the
    /// temp file and the original stays as it was.
    /// </summary>
    private JsonObject Commit(JsonObject next)
    {
        next["revision"] = next["revision"]!.GetValue<long>() + 1;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var temp = filePath + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, next);
                stream.Flush(true);
            }
            File.Move(temp, filePath, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
        return PublicState(next);
    }

    /// <summary>
    /// A null entry yields an empty object. Bad Base64 throws FormatException, and data protected
    /// for another user throws CryptographicException, which callers catch. The plaintext buffer is
    /// cleared once parsed.
    /// </summary>
    internal static JsonObject ShopDetails(JsonNode? cipher)
    {
        if (cipher is null) return [];
        var raw = ProtectedData.Unprotect(Convert.FromBase64String(cipher.GetValue<string>()), null, DataProtectionScope.CurrentUser);
        try { return JsonNode.Parse(raw)!.AsObject(); }
        finally { Array.Clear(raw); }
    }

    /// <summary>
    /// A null id creates a shop with id max(lastShopId, highest id, 0) + 1. For example, lastShopId
    /// 12 with a highest id of 9 gives 13. The first shop ever created becomes the selected one,
    /// and the new shopId is a placeholder that fails IsMallId, so SyncAccountShops can later
    /// assign a mall.
    /// </summary>
    internal void SaveShop(
        long revision, int? id, string name, bool hidden,
        string login, string password,
        string proxy, string proxyUser, string proxyPassword, string browserPath = "",
        bool autoLogin = false, int? avatarIndex = null) => WriteLocked(() =>
    {
        var state = ReadState();
        if (state["revision"]!.GetValue<long>() != revision)
            throw new ShellException("state_conflict", "店铺资料已更新，请重新打开。");
        var shops = state["shops"]!.AsObject();
        var items = shops["items"]!.AsArray();
        var item = items.FirstOrDefault(s => s!["id"]!.GetValue<int>() == id);
        if (item is null)
        {
            if (id is not null) throw new ShellException("not_found", "店铺不存在。");
            var next_id = checked(Math.Max(state["lastShopId"]?.GetValue<int>() ?? 0,
                items.Select(s => s!["id"]!.GetValue<int>()).DefaultIfEmpty().Max()) + 1);
            id = next_id;
            state["lastShopId"] = next_id;
            if (items.Count == 0) shops["selectedId"] = next_id;
            item = new JsonObject { ["id"] = next_id, ["platform"] = "TEMU", ["shopId"] = "未获取", ["auto"] = false };
            items.Add(item);
        }
        item!["name"] = name;
        item["hidden"] = hidden;
        Validate("shops", shops);
        Validate("connection", new JsonObject { ["proxyUrl"] = proxy, ["timeoutSeconds"] = 30 });
        var logins = state["shopLogins"] as JsonObject ?? (JsonObject)(state["shopLogins"] = new JsonObject());
        if (autoLogin && (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password)))
            throw new ShellException("missing_login", "请填写店铺账号和密码。");
        if (avatarIndex is not null && !HasShopAvatar(avatarIndex))
            throw new ShellException("invalid_avatar", "请选择有效的店铺头像。");
        (state["shopAvatars"] as JsonObject)?.Remove(id!.ToString()!);
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            login, password, proxy, proxyUser, proxyPassword, browserPath, autoLogin, avatarIndex,
        });
        try
        {
            // A login that cannot be decrypted for this user counts as no login, so new details
            // can replace it.
            JsonObject sameLogin;
            try { sameLogin = ShopDetails(logins[id!.ToString()!]); }
            catch (CryptographicException) { sameLogin = []; }
            // A changed account name, compared trimmed and without regard to case, drops the
            // catalog entries of every shop whose session root is this shop, because they came
            // from the previous account.
            if (!string.Equals(sameLogin["login"]?.GetValue<string>()?.Trim(),
                login.Trim(), StringComparison.OrdinalIgnoreCase) &&
                state["accountShopCatalog"] is JsonObject accountCatalog)
            {
                foreach (var otherShop in items.Where(shop =>
                    SessionShopId(state, shop!["id"]!.GetValue<int>()) == id))
                    accountCatalog.Remove(otherShop!["id"]!.ToString());
            }
            // The login entry is rewritten only when the decrypted details differ, but Commit
            // still runs and bumps the revision.
            if (!JsonNode.DeepEquals(sameLogin, JsonNode.Parse(raw)!))
                logins[id!.ToString()!] =
                Convert.ToBase64String(ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser));
        }
        finally { Array.Clear(raw); }
        return Commit(state);
    });

    /// <summary>
    /// The avatar is always written to shopAvatars, even as null, and an explicit null there makes
    /// SavedAvatar show the default. A null managementMode leaves the mode unchanged, an empty one
    /// removes the local override so the catalog mode shows again, and full or semi set the
    /// override.
    /// </summary>
    internal void SaveShopAppearance(
        long revision, int id, string name, bool hidden, int? avatar,
        string? managementMode = null) => WriteLocked(() =>
    {
        var state = ReadState();
        if (state["revision"]!.GetValue<long>() != revision)
            throw new ShellException("state_conflict", "店铺资料已更新，请重新打开。");
        var shops = state["shops"]!.AsObject();
        var item = shops["items"]!.AsArray().FirstOrDefault(value => value?["id"]?.GetValue<int>() == id) ??
                   throw new ShellException("not_found", "店铺不存在。");
        if (avatar is not null && !HasShopAvatar(avatar))
            throw new ShellException("invalid_avatar", "请选择有效的店铺头像。");
        item["name"] = name;
        item["hidden"] = hidden;
        var avatars = state["shopAvatars"] ?? (state["shopAvatars"] = new JsonObject());
        avatars.AsObject()[id.ToString()] = avatar;
        if (managementMode is not null)
        {
            if (managementMode is not ("" or "full" or "semi"))
                throw new ShellException("invalid_management_mode", "请选择有效的托管类型。");
            var modes = state["shopManagementModes"] ?? (state["shopManagementModes"] = new JsonObject());
            var values = modes.AsObject();
            if (managementMode.Length == 0) values.Remove(id.ToString());
            else values[id.ToString()] = managementMode;
        }
        Validate("shops", shops);
        return Commit(state);
    });

    /// <summary>
    /// A null node or a non-string value throws too, and ReadState treats all of these failures as
    /// corruption. Blank text, text over the limit and text with control characters are rejected.
    /// </summary>
    private static void Text(JsonNode? node, int limit)
    {
        var text = node!.GetValue<string>();
        if (string.IsNullOrWhiteSpace(text) || text.Length > limit || text.Any(char.IsControl))
            throw new InvalidOperationException();
    }
}
