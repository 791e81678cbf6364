using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ObtaRix.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The bridge: a page sends {id, action, payload} and gets Reply(id, ok, data, error). Messages
    /// from an untrusted source, over MaxRequestCharacters or without an id are dropped.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (_closing || !IsTrustedUri(args.Source)) return;
        var json = args.WebMessageAsJson;
        if (json.Length > MaxRequestCharacters) return;
        string? id = null;
        try
        {
            string? action;
            JsonElement payload;
            using (var message = JsonDocument.Parse(json))
            {
                var root = message.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out var idElement) ||
                    idElement.ValueKind != JsonValueKind.String) return;
                id = idElement.GetString()!;
                action = root.TryGetProperty("action", out var actionElement) && actionElement.ValueKind == JsonValueKind.String
                    ? actionElement.GetString() : null;
                payload = root.TryGetProperty("payload", out var payloadElement) ? payloadElement.Clone() : default;
            }
            if (action is null || !AllowedActions.Contains(action))
                throw new BridgeException("unknown_action", "不支持的操作。");
            Reply(id, true, await Handle(action, payload));
        }
        catch (BridgeException exception) { if (id is not null) Reply(id, false, error: new { code = exception.Code, message = exception.Message }); }
        catch (ShellException exception) { if (id is not null) Reply(id, false, error: new { code = exception.Code, message = exception.Message }); }
        catch (OperationCanceledException) { if (id is not null) Reply(id, false, error: new { code = "cancelled", message = "请求已取消。" }); }
        catch (Exception exception)
        {
            CrashLog.Write("bridge", exception);
            if (id is not null) Reply(id, false, error: new { code = "internal_error", message = "操作失败，请重试。" });
        }
    }

    private async Task<object?> Handle(string action, JsonElement payload)
    {
        var workbench = _workbench ?? this;
        var stop = _sessionLaunches.Token;
        switch (action)
        {
            case "app.getInfo":
                return new
                {
                    version = typeof(MainWindow).Assembly.GetName().Version?.ToString(),
                    extensionVersion = ShopExtensionPackage.RequiredVersion.ToString()
                };
            case "file.pickProductImage": return PickProductImage();
            case "file.pickBrowser":
                return WithDialog<object>(() =>
                {
                    var picker = new OpenFileDialog { Title = "选择 Chrome 或 Edge", Filter = "浏览器程序 (chrome.exe;msedge.exe)|chrome.exe;msedge.exe", CheckFileExists = true };
                    if (picker.ShowDialog(this) != true) return new { canceled = true };
                    return new { canceled = false, path = picker.FileName, kind = ShopBrowser.BrowserKind(picker.FileName) };
                });
            case "file.pickSceneFolder": return PickSceneFolder();
            case "file.pickTitles": return PickTitles();
            case "file.writeReceipt": return await WriteReceipt(payload);
            case "file.saveText":
                return await SaveTextAsync(payload, Regex.IsMatch(PageRoute(), @"\A/index\.html\?tool=([a-z]+-)?templates&"));
            case "settings.open":
                workbench.RestoreFromTray();
                if (workbench.Browser.CoreWebView2 is { } core && IsTrustedUri(core.Source))
                    core.PostWebMessageAsJson("{\"type\":\"settings.open\"}");
                return null;
            case "window.activate":
                Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                return null;
            case "window.minimize": WindowState = WindowState.Minimized; return null;
            case "window.maximize":
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                return null;
            case "window.close":
                // Deferred so the reply reaches the page before the window goes.
                _ = Dispatcher.BeginInvoke(Close);
                return null;
            case "task.submit":
                return await PlatformStep(IdField(payload, "shop"), RequiredString(payload, "step", 40), Body(payload), stop);
            case "queue.log":
                SessionLog.Write(RequiredString(payload, "message", 2000),
                    payload.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.True);
                return null;
            case "queue.activity":
                if (!payload.TryGetProperty("count", out var count) || count.ValueKind != JsonValueKind.Number ||
                    !count.TryGetInt32(out var queues) || queues < 0)
                    throw new BridgeException("invalid_payload", "缺少有效的 count 字段。");
                SetActiveQueues(queues);
                return null;
            case "template.recognize":
            {
                var shop = IdField(payload, "shop");
                var template = await ShopExtension.ReadTemplate(RequiredString(payload, "spu", 19),
                    grant => OpenShopGrant(shop, grant, stop), stop);
                return JsonNode.Parse(template);
            }
            case "pricing.platform":
            {
                var shop = IdField(payload, "shop");
                if (!_pricingRequests.Add(shop))
                    throw new BridgeException("pricing_busy", "该店铺的核价请求仍在进行，请稍候。");
                try { return await PlatformStep(shop, "pricing", Body(payload), stop); }
                finally { _pricingRequests.Remove(shop); }
            }
            case "compliance.platform": return await LatestStep(_complianceRequests, "compliance", payload, stop);
            case "customs.platform": return await LatestStep(_customsRequests, "customs", payload, stop);
            case "customs.store":
            {
                var request = JsonNode.Parse(payload.ValueKind == JsonValueKind.Object ? payload.GetRawText() : "null") as JsonObject
                    ?? throw new BridgeException("invalid_payload", "缺少模板文件请求。");
                var store = new CustomsStore(Path.Combine(_directory, "CustomsTemplates"));
                try { return await Task.Run(() => store.Execute(request)); }
                catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException)
                {
                    throw new BridgeException("customs_store", exception.Message);
                }
            }
            case "shop.edit": return await EditShop(payload);
            case "shop.openBackend":
            {
                var id = IdField(payload, "id");
                if (payload.TryGetProperty("target", out var target) && target.ValueKind == JsonValueKind.String)
                {
                    var state = await Task.Run(_shell.ReadState, stop);
                    var url = ShopBrowser.ShortcutUrl(state, id, target.GetString()!);
                    await ShopBrowser.OpenAsync(await Task.Run(() => ShopBrowser.Prepare(state, _directory, id), stop), url, stop);
                }
                else await workbench.OpenShopBackend(id, payload.TryGetProperty("setup", out var setup) && setup.ValueKind == JsonValueKind.True);
                return null;
            }
            case "shop.accountSync":
            {
                var state = await Task.Run(_shell.ReadState, stop);
                var owner = ShellStore.SessionShopId(state, IdField(payload, "id"));
                var login = state["shopLogins"]?[owner.ToString()]?.DeepClone();
                var mall = ShopItem(state, owner)?["shopId"]?.ToString() ?? "";
                var reply = await ShopExtension.DraftStep(grant => OpenShopGrant(owner, grant, stop, requireActive: false),
                    "accountShops", mall, new JsonObject(), () => { }, stop);
                var shops = reply["shops"] as JsonArray ?? throw new ShellException("account_empty", "当前账号没有返回可用店铺。");
                return await Task.Run(() => _shell.SyncAccountShops(owner, login, shops));
            }
            case "shop.select":
            {
                var id = IdField(payload, "id");
                var malls = (workbench._presence?.Cards ?? []).ToDictionary(card => card.Key, card => card.Value.shopId);
                try { return _shell.SelectShop(id, malls); }
                catch (ShellException exception) when (exception.Code == "shop_switch_browser")
                {
                    // The browser is asked to show the target shop first; once it confirms, the
                    // selection goes through with that mall.
                    var state = _shell.ReadState();
                    var mall = ShopItem(state, id)?["shopId"]?.ToString();
                    if (!IsNumericId(mall)) throw;
                    await workbench.SwitchBrowserShop(id, mall!, open: false);
                    return _shell.SelectShop(id, new Dictionary<int, string> { [ShellStore.SessionShopId(state, id)] = mall! });
                }
            }
            case "shell.load": return _shell.Load();
            case "shell.save": return _shell.Save(payload);
            case "notifications.read": return _shell.MarkNotificationsRead();
            case "connection.check": return ShellStore.CheckConnection();
            case "profile.get": return (await _team.Request(JsonSerializer.SerializeToElement(new { flow = "me" })))["user"];
            case "team.status": return _team.Status();
            case "team.request":
            {
                if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("flow", out var flow) || flow.ValueKind != JsonValueKind.String)
                    throw new BridgeException("invalid_payload", "缺少有效的 flow 字段。");
                var body = await _team.Request(payload);
                // The session token stays with the program.
                body.Remove("token");
                return body;
            }
            case "team.login":
                return new { cancelled = ((JsonObject)await workbench.OpenTeamLogin())["cancelled"]!.GetValue<bool>() };
            case "account.open":
            {
                var page = RequiredString(payload, "page", 20);
                if (!App.AccountPages.ContainsKey(page)) throw new BridgeException("invalid_payload", "page 字段不符合要求。");
                workbench.OpenAccountWindow(page);
                return null;
            }
            default: throw new BridgeException("unknown_action", "不支持的操作。");
        }
    }

    private string PageRoute() =>
        Browser.CoreWebView2 is { } core && Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) ? uri.PathAndQuery : "";

    private static JsonNode? ShopItem(JsonObject state, int id) =>
        state["shops"]?["items"]?.AsArray().FirstOrDefault(shop => shop?["id"]?.GetValue<int>() == id);

    private static int IdField(JsonElement payload, string key) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(key, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var id) && id > 0
            ? id : throw new BridgeException("invalid_payload", "缺少有效的 " + key + " 字段。");

    private static JsonObject Body(JsonElement payload) =>
        payload.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(body.GetRawText())!.AsObject()
            : throw new BridgeException("invalid_payload", "缺少有效的 body 字段。");

    /// <summary>One platform step for a shop, sent through its browser with the shop's mall id.</summary>
    private async Task<JsonObject> PlatformStep(int shop, string step, JsonObject body, CancellationToken stop)
    {
        var mall = ShopItem(await Task.Run(_shell.ReadState, stop), shop)?["shopId"]?.ToString();
        if (!IsNumericId(mall)) throw new ShellException("mall_id_missing", "请先填写这家店的平台店铺 ID。");
        return await ShopExtension.DraftStep(grant => OpenShopGrant(shop, grant, stop), step, mall!, body, () => { }, stop);
    }

    /// <summary>A new request for a shop cancels the one still running for it.</summary>
    private async Task<JsonObject> LatestStep(Dictionary<int, CancellationTokenSource> requests, string step,
        JsonElement payload, CancellationToken stop)
    {
        var shop = IdField(payload, "shop");
        var body = Body(payload);
        if (requests.Remove(shop, out var previous)) previous.Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(stop);
        requests[shop] = request;
        try { return await PlatformStep(shop, step, body, request.Token); }
        finally { if (requests.GetValueOrDefault(shop) == request) requests.Remove(shop); }
    }

    private async Task<object> EditShop(JsonElement payload)
    {
        var workbench = _workbench ?? this;
        int? id = payload.TryGetProperty("id", out var value) && value.ValueKind != JsonValueKind.Null ? IdField(payload, "id") : null;
        var setup = payload.TryGetProperty("setup", out var setupElement) && setupElement.ValueKind == JsonValueKind.True;
        // Only the setup editor can create a shop.
        if (id is null && !setup) throw new BridgeException("invalid_payload", "缺少有效的 id 字段。");
        var key = (id ?? 0, setup);
        if (workbench._shopEditors.TryGetValue(key, out var editor)) editor.Activate();
        else
        {
            editor = new ShopWindow(_shell, id, Browser.CoreWebView2.Environment, shopOnly: !setup)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Width = 520, Height = 680
            };
            workbench._shopEditors[key] = editor;
            editor.Closed += (_, _) => workbench._shopEditors.Remove(key);
            editor.Show();
        }
        var saved = await editor.Completion.Task;
        if (saved && editor.AvatarChanged && id is { } shop)
            await ShopBrowser.RefreshAvatarAsync(await Task.Run(_shell.ReadState), _directory, shop);
        return new { saved };
    }

    private T WithDialog<T>(Func<T> show)
    {
        // The dialog's nested message loop can deliver another bridge call, and this flag refuses it.
        if (_dialogOpen) throw new BridgeException("dialog_busy", "请先完成当前文件对话框。");
        _dialogOpen = true;
        try { return show(); }
        finally { _dialogOpen = false; }
    }

    /// <summary>The upload window's route, which names its shop.</summary>
    private string UploadRoute()
    {
        var route = PageRoute();
        if (!route.StartsWith("/index.html?tool=upload&shop=", StringComparison.Ordinal))
            throw new BridgeException("invalid_shop", "该上架窗口没有有效的店铺。");
        return route;
    }

    private static string Remembered(string preference)
    {
        try { return File.Exists(preference) ? File.ReadAllText(preference) : ""; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return ""; }
    }

    private object PickSceneFolder()
    {
        var preference = UploadFilePreference(UploadRoute(), "scene");
        return WithDialog<object>(() =>
        {
            var last = Remembered(preference);
            var dialog = new OpenFolderDialog { Title = "选择场景图文件夹", InitialDirectory = Directory.Exists(last) ? last : "" };
            if (dialog.ShowDialog(this) != true) return new { canceled = true };
            RememberUploadFile(preference, dialog.FolderName);
            var files = Directory.EnumerateFiles(dialog.FolderName)
                .Where(file => Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg")
                .Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase).ToArray();
            return new { canceled = false, path = dialog.FolderName, files };
        });
    }

    private object PickTitles()
    {
        var route = UploadRoute();
        var preference = UploadFilePreference(route, "titles");
        return WithDialog<object>(() =>
        {
            var last = Path.GetDirectoryName(Remembered(preference));
            var picker = new OpenFileDialog
            {
                Title = "选择标题文件", Filter = "标题文件 (*.txt;*.csv)|*.txt;*.csv", CheckFileExists = true,
                InitialDirectory = Directory.Exists(last) ? last : ""
            };
            if (picker.ShowDialog(this) != true) return new { canceled = true };
            if (new FileInfo(picker.FileName).Length > MaxExportBytes)
                throw new BridgeException("titles_too_large", "标题文件不能超过 1 MB。");
            var titles = File.ReadAllLines(picker.FileName).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            _titleFiles[route] = picker.FileName;
            RememberUploadFile(preference, picker.FileName);
            return new { canceled = false, path = picker.FileName, fileName = Path.GetFileName(picker.FileName), titles };
        });
    }

    /// <summary>The upload receipt goes beside the titles file this window picked.</summary>
    private async Task<object> WriteReceipt(JsonElement payload)
    {
        if (!_titleFiles.TryGetValue(UploadRoute(), out var titles))
            throw new BridgeException("titles_missing", "请先选择标题文件。");
        if (!payload.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String)
            throw new BridgeException("invalid_payload", "缺少 content 文本内容。");
        var text = content.GetString()!;
        if (Encoding.UTF8.GetByteCount(text) > MaxExportBytes)
            throw new BridgeException("export_too_large", "单次文本导出不能超过 1 MB。");
        var path = Path.Combine(Path.GetDirectoryName(titles)!, Path.GetFileNameWithoutExtension(titles) + "-上传回执.txt");
        await File.WriteAllTextAsync(path, text, new UTF8Encoding(false));
        return new { path };
    }
}
