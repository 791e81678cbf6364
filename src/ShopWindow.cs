/*
 * Hosts a local HTML form in WebView2 for creating or editing a shop; in shopOnly mode it edits
 * only name, visibility, avatar and management mode. The constructor snapshots the stored shop,
 * login and avatar and builds the initial JSON the page receives after it posts "ready". OnMessage
 * serves the page's requests (browser picker, cancel, save). A save rechecks that the stored
 * record still matches the snapshot, validates input, writes through ShellStore and closes the
 * window. Validation and store errors go back to the page as a message, and Completion reports
 * whether a save happened once the window closes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace ObtaRix.Desktop;

public partial class ShopWindow : Window {
    private const string Origin = "shop-editor.local";
    private const string Page = "https://shop-editor.local/shop-editor.html";
    private readonly ShellStore store;
    private readonly int? id;
    private readonly JsonNode? originalShop;
    private readonly JsonNode? originalLogin;
    private readonly int? originalAvatar;
    private readonly bool shopOnly;
    private bool saved;
    /// <summary>
    /// Set from the Closed handler with the saved flag; continuations run asynchronously, so
    /// awaiting callers do not resume inside the close event.
    /// </summary>
    internal TaskCompletionSource<bool> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal bool AvatarChanged { get; private set; }
    private readonly JsonObject initial = new();
    /// <summary>
    /// Scheme of the stored proxy URI, reused when a custom proxy is rebuilt on save; it stays http
    /// for new shops or when the stored proxy doesn't parse.
    /// </summary>
    private string proxyScheme = "http";
    /// <summary>
    /// Set on close so late async steps (WebView2 startup, the file picker, queued messages) stop
    /// before touching the disposed editor.
    /// </summary>
    private bool closed;

    internal ShopWindow(ShellStore store, int? id, CoreWebView2Environment environment, bool shopOnly = false) {
        InitializeComponent();
        this.store = store;
        this.id = id;
        this.shopOnly = shopOnly;
        initial["shopOnly"] = shopOnly;
        var state = store.ReadState();
        if (id is not null) {
            // First throws if the id is no longer listed, so the window fails to construct for a
            // vanished shop.
            var original = state["shops"]!["items"]!.AsArray().First(s => s!["id"]!.GetValue<int>() == id);
            originalShop = original!.DeepClone();
            // The snapshots are deep copies, so the save-time comparison sees the stored state as
            // it was when the window opened.
            originalLogin = state["shopLogins"]?[id.Value.ToString()]?.DeepClone();
            Title = shopOnly ? "编辑店铺" : "编辑主体";
            initial["note"] = original["name"]!.GetValue<string>();
            initial["hiddenShop"] = original["hidden"]?.GetValue<bool>() ?? false;
            // A login that cannot be decrypted for this user opens as empty details, so the
            // editor can replace it.
            JsonObject details;
            try { details = ShellStore.ShopDetails(originalLogin); }
            catch (CryptographicException) { details = []; }
            originalAvatar = ShellStore.SavedAvatar(state, id.Value, details);
            initial["avatarIndex"] = originalAvatar?.ToString() ?? "";
            if (shopOnly) initial["managementMode"] = state["shopManagementModes"]?[id.Value.ToString()]?.DeepClone();
            if (!shopOnly) {
                initial["autoLogin"] = details["autoLogin"]?.GetValue<bool>() ?? false;
                foreach (var key in new[] { "login", "password", "proxyUser", "proxyPassword", "browserPath" }) initial[key] = details[key]?.GetValue<string>() ?? "";
                var proxy = details["proxy"]?.GetValue<string>();
                if (Uri.TryCreate(proxy, UriKind.Absolute, out var parsedProxy)) {
                    proxyScheme = parsedProxy.Scheme;
                    initial["host"] = parsedProxy.IdnHost;
                    initial["port"] = parsedProxy.Port.ToString();
                }
            }
        }
        Loaded += async (_, _) => {
            try {
            await Editor.EnsureCoreWebView2Async(environment);
            // The window may close while WebView2 starts; setup is then skipped.
            if (closed) return;
            var web = Editor.CoreWebView2;
            DesktopZoom.Attach(Editor);
            // Locks the page down: no host objects, context menu, dev tools or autofill, and below
            // no popups, subframes, permission grants or navigation to anything but the editor
            // page.
            web.Settings.AreHostObjectsAllowed = web.Settings.AreDefaultContextMenusEnabled = web.Settings.AreDevToolsEnabled = web.Settings.IsGeneralAutofillEnabled = web.Settings.IsPasswordAutosaveEnabled = false;
            web.SetVirtualHostNameToFolderMapping(Origin, Path.Combine(AppContext.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.Deny);
            web.NewWindowRequested += (_, e) => e.Handled = true;
            web.NavigationStarting += (_, e) => e.Cancel = e.Uri != Page;
            web.FrameNavigationStarting += (_, e) => e.Cancel = true;
            web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            web.WebMessageReceived += OnMessage;
            web.Navigate(Page);
            } catch when (!closed) { MessageBox.Show(this, "无法加载店铺表单。");Close(); } catch when (closed) { }
        };
        Closed += (_, _) => {
            closed = true;
            // Clears the form values, which can hold login and proxy passwords.
            initial.Clear();
            Editor.Dispose();
            Completion.TrySetResult(saved);
        };
    }

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
        // Messages count only when sent by the editor page while it is still the loaded document.
        if (closed || e.Source != Page || Editor.Source?.AbsoluteUri != Page) return;
        try {
            var data = JsonNode.Parse(e.WebMessageAsJson)!.AsObject();
            var action = data["action"]?.GetValue<string>();
            // The page posts ready once loaded and receives the initial values in reply.
            if (action == "ready") { Editor.CoreWebView2.PostWebMessageAsJson(initial.ToJsonString()); return; }
            if (action == "pick-browser") {
                if (shopOnly) return;
                var picker = new OpenFileDialog {
                    Title = "选择 Chrome 或 Edge",
                    Filter = "浏览器程序 (*.exe)|*.exe",
                    CheckFileExists = true
                };
                var accepted = await Dispatcher.InvokeAsync(() => picker.ShowDialog(this));
                if (closed) return;
                // If BrowserKind throws for the chosen file, the catch below sends an error
                // instead of the path.
                if (accepted == true) ShopBrowser.BrowserKind(picker.FileName);
                Editor.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { path = accepted == true ? picker.FileName : "" }));
                return;
            }
            if (action == "cancel") { await Dispatcher.InvokeAsync(Close); return; }
            if (action != "save") return;
            // When custom is false, SaveShop gets an empty proxy and empty proxy credentials.
            var custom = !shopOnly && data["custom"]!.GetValue<bool>();
            string customProxy = "";
            if (custom) {
                var host = Text(data, "host", 253).Trim();
                if (Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new FormatException("请填写有效的 IP 或主机名。");
                // Port text is capped at 5 characters, then range-checked; "70000" parses but is
                // rejected.
                if (!int.TryParse(Text(data, "port", 5), out var proxyPort) || proxyPort is < 1 or > 65535) throw new FormatException("端口范围为 1–65535。");
                customProxy = new UriBuilder(proxyScheme, host, proxyPort).Uri.AbsoluteUri;
            }
            // A repeat save after a successful one is ignored.
            if (saved) return;
            var state = store.ReadState();
            if (id is not null) {
                var current = state["shops"]!["items"]!.AsArray().FirstOrDefault(s => s!["id"]!.GetValue<int>() == id);
                var currentLogin = state["shopLogins"]?[id.Value.ToString()];
                JsonObject originalDetails;
                try { originalDetails = ShellStore.ShopDetails(originalLogin); }
                catch (CryptographicException) { originalDetails = []; }
                var currentAvatar = ShellStore.SavedAvatar(state, id.Value, originalDetails);
                // If the shop, its login or its avatar changed since opening (a deleted shop reads
                // as null), the save is refused and the user must reopen.
                if (!JsonNode.DeepEquals(originalShop, current) || !JsonNode.DeepEquals(originalLogin, currentLogin) || originalAvatar != currentAvatar) throw new FormatException("该店铺已更新，请重新打开。");
            }
            var selectedBrowser = shopOnly ? "" : Text(data, "browserPath", 32767).Trim();
            if (selectedBrowser.Length > 0) ShopBrowser.BrowserKind(selectedBrowser);
            var avatarText = data["avatarIndex"]?.GetValue<string>();
            // Empty text means no avatar; non-numeric text is rejected.
            int? avatar = string.IsNullOrEmpty(avatarText) ? null : int.TryParse(avatarText, out var parsed) ? parsed : throw new FormatException("请选择有效的店铺头像。");
            // The revision read with this state is handed to the store as the expected value.
            var expected = state["revision"]!.GetValue<long>();
            var note = Text(data, "note", 80).Trim();
            var hidden = data["hiddenShop"]!.GetValue<bool>();
            if (shopOnly && id is not null) store.SaveShopAppearance(expected, id.Value, note, hidden, avatar, data["managementMode"]?.GetValue<string>());
            else store.SaveShop(expected, id, note, hidden, Text(data, "login", 254).Trim(), Text(data, "password", 256), customProxy, custom ? Text(data, "proxyUser", 256) : "", custom ? Text(data, "proxyPassword", 256) : "", selectedBrowser, data["autoLogin"]?.GetValue<bool>() ?? false, avatar);
            // Compared as strings against the value shown at opening, so null and empty count as
            // the same avatar.
            AvatarChanged = (avatar?.ToString() ?? "") != (initial["avatarIndex"]?.GetValue<string>() ?? "");
            saved = true;
            await Dispatcher.InvokeAsync(Close);
        } catch (Exception error) when (error is FormatException or ShellException) {
            Editor.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { error = error.Message }));
        } catch {
            Editor.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { error = "保存失败，请重新打开店铺。" }));
        }
    }
    /// <summary>
    /// Reads a required string field and rejects it past limit characters; a missing or non-string
    /// field throws and ends in the generic error.
    /// </summary>
    private static string Text(JsonObject data, string name, int limit) {
        var value = data[name]!.GetValue<string>();
        if (value.Length > limit) throw new FormatException("输入内容过长。");
        return value;
    }
}
