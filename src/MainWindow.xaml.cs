/*
 * Hosts a WebView2 page, served from the local web folder under a virtual https host, and bridges
 * it to desktop features. One instance is the workbench, which owns the tray icon, the exit
 * prompt, the shop presence listener and its heartbeat and auto-connect loops. Further instances
 * are tool or account windows that point back to the workbench and share its ShellStore and
 * TeamClient. The constructor wires close handling, then OnLoaded creates the WebView, locks it to
 * the asset host and either navigates or hands its core to a pending popup request. Page requests
 * arrive through OnWebMessageReceived and answers go back as id/ok/data/error envelopes via Reply.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace ObtaRix.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// IsTrustedUri accepts only https URLs on this host with the default port and no user info;
    /// SetVirtualHostNameToFolderMapping maps this host to the web folder.
    /// </summary>
    private const string AssetHost = "appassets.example";
    private const string StartUrl = $"https://{AssetHost}/index.html";
    private const int MaxRequestCharacters = 2_097_152;
    /// <summary>
    /// Shared client that does not follow redirects, gives up after 45 seconds and refuses to
    /// buffer more than 4 MiB of response content.
    /// </summary>
    private static readonly HttpClient ListingHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(45),
        MaxResponseContentBufferSize = 4_194_304,
    };
    /// <summary>
    /// Limit on the UTF-8 byte count of text passed to SaveTextAsync; JSON exports from template
    /// windows skip this check.
    /// </summary>
    private const int MaxExportBytes = 1_048_576;
    /// <summary>
    /// PickProductImage rejects files that are empty or larger than this, before any decoding.
    /// </summary>
    private const long MaxImageBytes = 5L * 1024 * 1024;
    /// <summary>
    /// Checked as width times height in long arithmetic. For example, 8000 x 6000 is 48,000,000 and
    /// fails, even though both sides are under the 12,000 edge limit.
    /// </summary>
    private const long MaxSourcePixels = 40_000_000L;
    /// <summary>
    /// Action names are compared ordinally, so lookups are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> AllowedActions = new(StringComparer.Ordinal)
    {
        "app.getInfo", "file.pickProductImage", "file.pickBrowser", "file.pickSceneFolder", "file.pickTitles",
        "file.writeReceipt", "file.saveText", "settings.open", "window.activate", "window.minimize",
        "window.maximize", "window.close", "task.submit", "queue.log", "queue.activity", "template.recognize",
        "pricing.platform", "compliance.platform", "customs.platform", "customs.store", "shop.edit", "shop.openBackend", "shop.accountSync", "shop.select", "shell.load", "shell.save", "connection.check", "notifications.read",
        "profile.get", "team.status", "team.request", "team.login", "account.open" };
    /// <summary>
    /// Case-insensitive, so "REPORT.CSV" passes just as "report.csv" does.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".csv", ".json" };
    /// <summary>
    /// Stops OnLoaded from running twice, since Loaded can fire again when a window is reloaded
    /// into the visual tree.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set in the Closed handler; dispatcher callbacks, replies and presence updates check it and
    /// do nothing once the window is gone.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Only one file dialog at a time per window: PickProductImage and SaveTextAsync throw
    /// dialog_busy while this is set and clear it in their finally blocks.
    /// </summary>
    private bool _dialogOpen;

    /// <summary>
    /// Carries a machine-readable code alongside the user-facing message.
    /// </summary>
    private sealed class BridgeException : Exception
    {
        public BridgeException(string code, string message) : base(message) => Code = code;
        public string Code { get; }
    }

    private readonly TeamClient _team;
    /// <summary>
    /// Null for the workbench; for tool and account windows, the window that opened them. It
    /// decides close behaviour and which window's presence and tool list are used.
    /// </summary>
    private readonly MainWindow? _workbench;
    private readonly Dictionary<string, string> _titleFiles = [];
    /// <summary>
    /// Child windows opened by this workbench. A child removes itself when it closes, and the sum
    /// of their _activeQueues drives the exit prompt.
    /// </summary>
    private readonly List<MainWindow> _tools = [];
    /// <summary>
    /// Shop editor windows. They are closed when the workbench closes or the team login opens, and
    /// hidden along with the workbench when it goes to the tray.
    /// </summary>
    private readonly Dictionary<(int Id, bool Setup), ShopWindow> _shopEditors = [];
    /// <summary>
    /// Per-shop cancellation source for a pending armed auto-login. A new non-setup launch cancels
    /// the old one, and RetireLogin removes an entry only if it is still the same source.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> _shopLaunches = [];
    private ShopPresence? _presence;
    private readonly HashSet<int> _pricingRequests = [];
    private readonly Dictionary<int, CancellationTokenSource> _complianceRequests = [];
    private readonly Dictionary<int, CancellationTokenSource> _customsRequests = [];
    /// <summary>
    /// In-flight OpenShopBackend launches keyed by shop and setup mode, so repeated clicks join one
    /// launch instead of starting several browsers.
    /// </summary>
    private readonly Dictionary<(int Id, bool Setup), Task> _opening = [];
    /// <summary>
    /// Cancelled by CancelLogins to stop presence loops and launches for the current session. It is
    /// replaced with a fresh source unless the window is closing.
    /// </summary>
    private CancellationTokenSource _sessionLaunches = new();
    /// <summary>
    /// Pending new-window request from the opener; OnLoaded assigns this window's WebView core to
    /// it and then clears it.
    /// </summary>
    private CoreWebView2NewWindowRequestedEventArgs? _popup;
    /// <summary>
    /// Environment inherited from the opener, used by OnLoaded instead of creating a new one.
    /// </summary>
    private readonly CoreWebView2Environment? _environment;
    /// <summary>
    /// Non-null while the team login window is open. Shop operations refuse to run and the
    /// workbench's Closing handler lets closes through.
    /// </summary>
    private TeamLoginWindow? _loginWindow;
    private readonly ShellStore _shell;
    private readonly string _directory;
    /// <summary>
    /// Set when the session moves to a new MainWindow for another workspace directory. Closing then
    /// skips the exit prompt and the Closed handler leaves _team undisposed for the new window.
    /// </summary>
    private bool _transferred;
    private readonly TrayIcon? _tray;
    /// <summary>
    /// Lets the Closing handlers pass without prompting or hiding.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Number of active upload queues in this window; change it only through SetActiveQueues so the
    /// KeepAwake acquire and release calls stay paired.
    /// </summary>
    private int _activeQueues;
    /// <summary>
    /// When set, neither Closing handler cancels a close.
    /// </summary>
    internal static bool SessionEnding;
    /// <summary>
    /// Non-null only in account windows, holding the page key that selects the start URL and keeps
    /// to one window per page.
    /// </summary>
    private string? _accountPage;

    internal MainWindow(TeamClient team, string directory, MainWindow? workbench = null,
        CoreWebView2NewWindowRequestedEventArgs? popup = null, CoreWebView2Environment? environment = null)
    {
        _team = team;
        _directory = directory;
        // Child windows reuse the workbench's ShellStore, so every window in the session reads and
        // writes through one object for shell-state.json.
        _shell = workbench?._shell ?? new ShellStore(Path.Combine(directory, "shell-state.json"));
        _workbench = workbench;
        _popup = popup;
        _environment = environment;
        InitializeComponent();
        Loaded += OnLoaded;
        if (workbench is null)
        {
            // Only the workbench gets a tray icon; its callbacks restore the window or start an
            // exit.
            _tray = new TrayIcon(RestoreFromTray, ExitFromTray);
            Closing += (_, e) =>
            {
                // Explicit exits, account transfers, session end and an open login window close
                // without any prompt.
                if (_exitRequested || _transferred || SessionEnding || _loginWindow is not null) return;
                // A close while minimized is cancelled and replayed after a restore. The second
                // pass sees a non-minimized window and shows the exit prompt over a visible owner.
                if (WindowState == WindowState.Minimized)
                {
                    e.Cancel = true;
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_closing || WindowState != WindowState.Minimized) return;
                        RestoreFromTray();
                        Close();
                    });
                    return;
                }
                // Counts only child windows' queues. True lets the close proceed, false hides to
                // the tray after the event returns, and null (dialog dismissed) just keeps the
                // window open.
                var choice = ChooseExit(_tools.Sum(tool => tool._activeQueues));
                if (choice is true) { _exitRequested = true; return; }
                e.Cancel = true;
                if (choice is false) Dispatcher.BeginInvoke(HideToTray);
            };
        }
        else
        {
            // The route is read now: OnLoaded clears _popup once the page is handed over.
            var pricingTemplates = popup?.Uri is { } uri && new Uri(uri).Query.StartsWith("?tool=pricing-templates&", StringComparison.Ordinal);
            // Child windows hide rather than close, so they can be reopened with their state. The
            // exceptions are an explicit exit, session end, a closing workbench, or a
            // pricing-templates popup, which really closes.
            Closing += (_, e) =>
            {
                if (_exitRequested || SessionEnding || workbench._closing || pricingTemplates)
                    return;
                e.Cancel = true;
                Hide();
            };
        }
        Closed += (_, _) =>
        {
            // Releases the keep-awake hold if queues were still counted.
            SetActiveQueues(0);
            _tray?.Dispose();
            // Must be set before CancelLogins, so that CancelLogins does not create a new session
            // source and PublishPresence returns early.
            _closing = true;
            CancelLogins();
            if (_workbench is null)
            {
                // Children are flagged first so their own Closing handlers close them instead of
                // hiding them.
                foreach (var tool in _tools.ToArray()) { tool._exitRequested = true; tool.Close(); }
                foreach (var editor in _shopEditors.Values.ToArray()) editor.Close();
                // The client is kept when the session was handed to a new window that still uses
                // it.
                if (!_transferred) _team.Dispose();
            }
            else _workbench._tools.Remove(this);
            Browser.Dispose();
        };
    }

    private async Task StartPresence()
    {
        // The token is captured before the await, so a CancelLogins during construction is noticed
        // afterwards and the new presence is dropped.
        var stop = _sessionLaunches.Token;
        ShopPresence presence;
        // Built off the UI thread; I/O, access or invalid-data failures simply leave the window
        // without presence.
        try { presence = await Task.Run(() => new ShopPresence(_directory)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return;
        }
        if (stop.IsCancellationRequested) return;
        _presence = presence;
        // The first callback republishes connections on the UI thread. The second forwards a
        // template-open request to the page and reports whether it was delivered.
        presence.Listen(
            () => { if (!Dispatcher.HasShutdownStarted) _ = Dispatcher.InvokeAsync(PublishPresence); },
            stop,
            (shop, spu) => Dispatcher.InvokeAsync(() =>
            {
                // A request is refused after cancellation or close, without a session, or unless
                // the page is exactly /index.html on the trusted host.
                if (stop.IsCancellationRequested || _closing || !_team.HasSession || Browser.CoreWebView2 is not { } core ||
                    !IsTrustedUri(core.Source) || new Uri(core.Source).PathAndQuery != "/index.html") return false;
                var state = _shell.ReadState();
                var selected = state["shops"]?["selectedId"]?.GetValue<int>() ?? 0;
                // The selected shop must map to the requesting session shop. For example, with
                // selectedId 7 whose session shop is 3, only requests from shop 3 are delivered.
                if (selected <= 0 || ShellStore.SessionShopId(state, selected) != shop) return false;
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "template.open", storeId = selected, spu }));
                return true;
            }).Task);
        // Both loops run unawaited and end when the session token is cancelled.
        _ = StartAutomaticShops(presence, stop);
        _ = SendShopHeartbeats(presence, stop);
    }

    private async Task SendShopHeartbeats(ShopPresence presence, CancellationToken stop)
    {
        // previous holds, per session owner, the last card version sent and when; resolving holds
        // when a card was last primed for a connection that has none.
        var previous = new Dictionary<int, (long Version, long SentTick)>();
        var resolving = new Dictionary<int, long>();
        var lastConnected = Array.Empty<int>();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            // Ticks every 10 seconds until the token is cancelled, which raises
            // OperationCanceledException and is caught at the bottom.
            while (await timer.WaitForNextTickAsync(stop))
            {
                try
                {
                    // Skips ticks while signed out or after this presence has been replaced or
                    // cleared.
                    if (!_team.HasSession || _presence != presence) continue;
                    var connected = ConnectedShops();
                    // The page is told only when the connected list actually changes.
                    if (!connected.SequenceEqual(lastConnected)) { PublishPresence(); lastConnected = connected; }
                    var cards = presence.FreshCards;
                    var state = _shell.ReadState();
                    // Connections with no fresh card are primed at most once per 60 seconds per
                    // owner, using the mall id of the matching shop item, or an empty string if
                    // there is none.
                    foreach (var id in presence.Connected.Except(cards.Keys))
                    {
                        if (!presence.HasBackground(id)) continue;
                        if (!resolving.TryGetValue(id, out var tried) || Environment.TickCount64 - tried >= 60000)
                        {
                            var shop = ShellStore.OnlineShopId(state, id, null, id);
                            var mall = state["shops"]?["items"]?.AsArray()
                                .FirstOrDefault(s => s?["id"]?.GetValue<int>() == shop)?["shopId"]?.ToString();
                            resolving[id] = Environment.TickCount64;
                            _ = PrimeShopCard(presence, id, mall ?? "", stop);
                        }
                    }
                    foreach (var (owner, check) in cards)
                    {
                        // An unchanged version is never resent.
                        if (previous.TryGetValue(owner, out var sent) && sent.Version == check.Item2) continue;
                        // Prefers the item whose shopId matches the card and whose session owner
                        // is this owner; otherwise uses the owner's own item if it has no mall id.
                        var shop =
                            state["shops"]?["items"]?.AsArray()
                                .FirstOrDefault(s => s?["shopId"]?.ToString() == check.Item1.shopId &&
                                    ShellStore.SessionShopId(state, s["id"]!.GetValue<int>()) == owner) ??
                            state["shops"]?["items"]?.AsArray()
                                .FirstOrDefault(s => s?["id"]?.GetValue<int>() == owner &&
                                    !ShellStore.IsMallId(s["shopId"]?.ToString()));
                        // A changed version is resent at most every 45 seconds. For example,
                        // version 1 sent at t=0 and version 2 seen at t=20 s is skipped; it is
                        // sent at a tick after t=45 s.
                        if (shop is null || previous.ContainsKey(owner) &&
                            Environment.TickCount64 - sent.SentTick < 45000) continue;
                        var technicalId = shop["id"]!.ToString();
                        // A per-shop entry in shopManagementModes takes precedence over the
                        // catalog's managementMode; only the value "semi" counts.
                        var semi = (state["shopManagementModes"]?[technicalId] ??
                            state["accountShopCatalog"]?[technicalId]?["managementMode"])?.ToString() == "semi";
                        try
                        {
                            await _team.ShopHeartbeat(check.Item1.shopId, semi, stop);
                            // Recorded only on success, so a failed heartbeat is retried on the
                            // next tick.
                            previous[owner] = (check.Item2, Environment.TickCount64);
                        }
                        catch (HttpRequestException exception)
                        {
                            SessionLog.Write($"Shop heartbeat: {exception.StatusCode}", true);
                        }
                    }
                }
                catch (Exception exception) when (!stop.IsCancellationRequested)
                {
                    SessionLog.Write("Shop heartbeat: " + exception.GetType().Name, true);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    private async Task StartAutomaticShops(ShopPresence presence, CancellationToken stop)
    {
        try
        {
            // State is read once, so shops added later are not picked up until the next presence
            // start.
            var state = await Task.Run(_shell.ReadState, stop);
            // Automatic shop ids are mapped to their session shops and de-duplicated, so siblings
            // sharing one browser start it only once.
            foreach (var shop in ShopBrowser.AutomaticShopIds(state).Select(id => ShellStore.SessionShopId(state, id)).Distinct())
            {
                // Shops whose background is already connected are left alone.
                if (presence.HasBackground(shop)) continue;
                try
                {
                    var config = await Task.Run(() => ShopBrowser.Prepare(state, _directory, shop), stop);
                    // Opens without a start URL, so no login is armed; the browser only connects
                    // its background.
                    await ShopBrowser.OpenAsync(config, null, stop);
                    SessionLog.Write($"Auto-connect started shop {shop}", true);
                }
                catch (ShellException exception)
                {
                    SessionLog.Write($"Auto-connect shop {shop}: {exception.Code}", false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    SessionLog.Write($"Auto-connect shop {shop}: {exception.GetType().Name}", false);
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception)
        {
            SessionLog.Write("Auto-connect unavailable: " + exception.GetType().Name, false);
        }
    }

    private void PublishPresence()
    {
        // Only the workbench publishes, and only to a page on the trusted host.
        if (_workbench is not null || _closing || Browser.CoreWebView2 is not { } core || !IsTrustedUri(core.Source)) return;
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            type = "shop.connections",
            shopIds = ConnectedShops(),
            cards = _presence?.FreshCards.ToDictionary(x => x.Key, x => x.Value.Item1)
        }));
    }

    private async Task PrimeShopCard(ShopPresence presence, int owner, string mall, CancellationToken stop)
    {
        // Limits the card step to 20 seconds, and cancels it earlier if the session stops.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            // Runs a "card" draft step through the presence channel of this owner without an IP
            // check; any failure is only logged.
            await ShopExtension.DraftStep(grant => presence.Dispatch(owner, grant, deadline.Token),
                "card", mall, new JsonObject { ["checkIp"] = false }, () => { }, deadline.Token);
        }
        catch (Exception exception) { SessionLog.Write("Shop verification: " + exception.GetType().Name, true); }
    }

    /// <summary>
    /// Returns the ids of shop items whose session owner has a fresh card. An item counts if its
    /// shopId equals the card's shopId, or if it has no mall id and is its own session owner. For
    /// example, if owner 3's card reports shop X, an item 5 owned by 3 with shopId X is included.
    /// </summary>
    private int[] ConnectedShops()
    {
        if (_presence is null) return [];
        var fresh = _presence.FreshCards;
        if (fresh.Count == 0) return [];
        var state = _shell.ReadState();
        return state["shops"]?["items"]?.AsArray().OfType<JsonObject>()
            .Where(shop =>
            {
                var id = shop["id"]!.GetValue<int>();
                return fresh.TryGetValue(ShellStore.SessionShopId(state, id), out var check) &&
                    (shop["shopId"]?.ToString() == check.Item1.shopId ||
                     !ShellStore.IsMallId(shop["shopId"]?.ToString()) &&
                     id == ShellStore.SessionShopId(state, id));
            })
            .Select(shop => shop["id"]!.GetValue<int>()).ToArray() ?? [];
    }

    private void CancelLogins()
    {
        // Cleared first, so the PublishPresence call below reports no connections and no cards.
        _presence = null;
        PublishPresence();
        _sessionLaunches.Cancel();
        _sessionLaunches.Dispose();
        // A new source lets later logins start again; once closing, it is left disposed.
        if (!_closing) _sessionLaunches = new();
        // Every pending armed auto-login is cancelled; RetireLogin removes and disposes each one.
        foreach (var launch in _shopLaunches.Values.ToArray()) launch.Cancel();
    }

    /// <summary>
    /// Waits for an armed login to finish. It removes the map entry only if a newer launch has not
    /// replaced it, and always disposes its own source.
    /// </summary>
    private async Task RetireLogin(int shop, Task completed, CancellationTokenSource launch)
    {
        try { await completed; }
        finally
        {
            if (_shopLaunches.GetValueOrDefault(shop) == launch) _shopLaunches.Remove(shop);
            launch.Dispose();
        }
    }

    /// <summary>
    /// True when another shop item uses owner as its session shop, meaning several shops share that
    /// owner's browser.
    /// </summary>
    private static bool HasSiblingShops(JsonObject state, int owner) =>
        state["shops"]?["items"]?.AsArray().Any(s => s is not null && s["id"]?.GetValue<int>() is { } id &&
            id != owner && ShellStore.SessionShopId(state, id) == owner) == true;

    private async Task SwitchBrowserShop(int id, string mall, bool open)
    {
        // The switch gets 55 seconds and also stops when the session's launches are cancelled.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_sessionLaunches.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(55));
        var result = await ShopExtension.DraftStep(grant => OpenShopGrant(id, grant, deadline.Token,
            requireActive: false, openWindow: open), "switchShop", mall, new JsonObject { ["open"] = open }, () => { }, deadline.Token);
        // The browser's reply must name the requested mall; anything else is treated as an
        // unconfirmed switch.
        if (result["shopId"]?.ToString() != mall)
            throw new ShellException("shop_switch_unverified", "浏览器尚未确认目标店铺，请重试。");
    }

    private async Task OpenShopBackend(int id, bool setup)
    {
        // Requires a team session and no login window in progress.
        if (!_team.HasSession || _loginWindow is not null)
            throw new BridgeException("unauthenticated", "请先登录。");
        var state = _shell.ReadState();
        var shops = state["shops"]?["items"]?.AsArray();
        var item = shops?.FirstOrDefault(s => s is not null && s["id"]?.GetValue<int>() == id);
        if (item is null || item["hidden"]?.GetValue<bool>() == true)
            throw new ShellException("not_found", "店铺不存在或已隐藏。");
        var localId = ShellStore.SessionShopId(state, id);
        // For a normal open of a shop that shares a browser with siblings and has a mall id, the
        // existing browser is switched to that mall instead of launching another.
        if (!setup && HasSiblingShops(state, localId) && item["shopId"]?.ToString() is { } linked && ShellStore.IsMallId(linked))
        {
            try { await SwitchBrowserShop(id, linked, true); }
            catch (ShellException exception) when (exception.Code == "shop_login_required")
            {
                await LaunchShopBackend(localId, false, _sessionLaunches.Token);
                throw new ShellException("shop_login_required", "请先在打开的商家中心完成登录，再打开目标店铺。");
            }
            return;
        }
        id = localId;
        var launchKey = (id, setup);
        // A second request for the same shop and mode awaits the launch already running.
        if (_opening.TryGetValue(launchKey, out var current)) { await current; return; }
        var launch = LaunchShopBackend(id, setup, _sessionLaunches.Token);
        _opening[launchKey] = launch;
        // A failed launch is forgotten at once so the next click retries.
        try { await launch; } catch { _opening.Remove(launchKey); throw; }
        // A successful launch stays registered for 450 ms, so quick repeat clicks join it. The
        // removal runs on the caller's synchronization context, like the other accesses to
        // _opening.
        _ = Task.Delay(450).ContinueWith(_ => _opening.Remove(launchKey), TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task LaunchShopBackend(int id, bool setup, CancellationToken stop)
    {
        CancellationTokenSource? launch = null;
        ((ProcessStartInfo, int?) Start, string Browser, bool Automatic, bool Viewing) PrepareLaunch()
        {
            var state = _shell.ReadState();
            var details = ShellStore.ShopDetails(state["shopLogins"]?[id.ToString()]);
            var config = ShopBrowser.Prepare(state, _directory, id, details);
            var browser = Path.GetFileName(config.Item1.FileName).Equals("msedge.exe", StringComparison.OrdinalIgnoreCase)
                ? "Edge" : "Chrome";
            // Auto-login applies only to non-setup launches with autoLogin enabled in the shop's
            // login details.
            var automatic = !setup && details["autoLogin"]?.GetValue<bool>() == true;
            try { ShopExtensionPackage.Ensure(ShopExtensionPackage.Root, ShopExtension.Register); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new ShellException("extension_update_failed", "店铺助手更新失败，请检查固定目录是否可写，再重新打开店铺。");
            }
            // The viewing flag is true when the stored login contains '@'.
            return (config, browser, automatic, details["login"]?.GetValue<string>().Contains('@') == true);
        }
        // Called when the extension asks for credentials, so it reads them fresh. It returns null
        // if the launch was cancelled, the window is closing, the session ended, a login window is
        // open or autoLogin was switched off meanwhile.
        async Task<JsonObject?> FreshLogin()
        {
            var details = await Task.Run(() => ShellStore.ShopDetails(_shell.ReadState()["shopLogins"]?[id.ToString()]));
            if (launch!.IsCancellationRequested || _closing || !_team.HasSession || _loginWindow is not null ||
                details["autoLogin"]?.GetValue<bool>() != true) return null;
            return new JsonObject
            {
                ["login"] = details["login"]?.DeepClone(),
                ["password"] = details["password"]?.DeepClone(),
            };
        }
        var prepared = await Task.Run(PrepareLaunch, stop);
        stop.ThrowIfCancellationRequested();
        // Checked again after the background step, since the session may have changed during it.
        if (!_team.HasSession || _loginWindow is not null)
            throw new BridgeException("unauthenticated", "请先登录。");
        var config = prepared.Start;
        var browserKind = prepared.Browser;
        var automatic = prepared.Automatic;
        var viewing = prepared.Viewing;

        try
        {
            var startUrl = ShopExtension.Launcher(browserKind, setup);
            // A new normal launch cancels any pending auto-login for the same shop.
            if (!setup) _shopLaunches.GetValueOrDefault(id)?.Cancel();
            if (automatic)
            {
                launch = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // Arm returns a URL whose fragment carries the armed login. Fragment[1..] drops
                // the leading '#' before it is passed to the launcher.
                var (armedUrl, completion) = ShopExtension.Arm(viewing, FreshLogin, launch.Token);
                _shopLaunches[id] = launch;
                _ = RetireLogin(id, completion, launch);
                startUrl = ShopExtension.Launcher(browserKind, false,
                    new Uri(armedUrl).Fragment[1..]);
            }
            // With presence running, the start URL also carries this shop's presence binding.
            if (_presence is not null)
                startUrl += "&presence=" + _presence.Binding(id);
            await ShopBrowser.OpenAsync(config, startUrl, stop);
        }
        catch
        {
            // On failure, only this launch's own source is cancelled, and only while it is still
            // registered.
            if (launch is not null && _shopLaunches.GetValueOrDefault(id) == launch) launch.Cancel();
            throw;
        }
    }

    private async Task<object> OpenTeamLogin()
    {
        // The first call tears the session down: logins cancelled, tool windows and editors
        // closed, the workbench hidden. Later calls only bring the login window back and await the
        // same completion.
        if (_loginWindow is null)
        {
            CancelLogins();
            foreach (var window in _tools.ToArray()) { window._exitRequested = true; window.Close(); }
            foreach (var window in _shopEditors.Values.ToArray()) window.Close();
            Hide();
            _loginWindow = new TeamLoginWindow(_team) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            _loginWindow.Closed += (_, _) => _loginWindow = null;
            _loginWindow.Show();
        }
        if (_loginWindow.WindowState == WindowState.Minimized) _loginWindow.WindowState = WindowState.Normal;
        _loginWindow.Activate();
        var result = await _loginWindow.Completion.Task;
        // Cancelling the login closes the workbench as an explicit exit.
        if (result["cancelled"]!.GetValue<bool>())
        {
            _exitRequested = true;
            Close();
        }
        else if (!_closing)
        {
            var target = AccountWorkspace.Resolve(result["snapshot"], false);
            // If the account resolves to this window's directory, presence is restarted here.
            // Otherwise a new workbench for the target directory becomes the application's main
            // window, and this one closes without disposing the shared client.
            if (target == _directory)
            {
                await StartPresence();
                Show();
                Activate();
            }
            else
            {
                var next = new MainWindow(_team, target);
                Application.Current.MainWindow = next;
                next.Show();
                _transferred = true;
                Close();
            }
        }
        return result;
    }

    /// <summary>
    /// Only edges change the keep-awake state: 0 to 2 acquires, 2 to 3 does nothing, and 3 to 0
    /// releases.
    /// </summary>
    private void SetActiveQueues(int count)
    {
        if (_activeQueues == 0 && count > 0) KeepAwake.Acquire();
        if (_activeQueues > 0 && count == 0) KeepAwake.Release();
        _activeQueues = count;
    }

    private bool IsAccountWindow => _accountPage is not null;

    internal void OpenAccountWindow(string page = "Account")
    {
        // While closing or logging in, the request just brings the current window forward.
        if (_closing || _loginWindow is not null) { RestoreFromTray(); return; }
        // At most one window per account page; an existing one, even if hidden, is restored.
        if (_tools.FirstOrDefault(window => window._accountPage == page) is { } open)
        {
            open.RestoreFromTray();
            return;
        }
        var window = new MainWindow(_team, _directory, this)
        {
            _accountPage = page,
            Title = App.AccountPages[page] + " · 源创POD",
            Width = 820,
            Height = 700,
            MinWidth = 520,
            MinHeight = 420,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // The startup panel is collapsed immediately; OnLoaded shows it again only on errors.
        window.StartupPanel.Visibility = Visibility.Collapsed;
        SessionLog.Write("Opened window " + page);
        _tools.Add(window);
        window.Show();
    }

    internal void RestoreFromTray()
    {
        if (_closing) return;
        // An open login window takes precedence over the workbench.
        if (_loginWindow is { } login)
        {
            if (login.WindowState == WindowState.Minimized) login.WindowState = WindowState.Normal;
            login.Activate();
            return;
        }
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void HideToTray()
    {
        // Child windows and editors are hidden with the workbench, not closed, so their state
        // survives.
        foreach (var window in _tools) window.Hide();
        foreach (var editor in _shopEditors.Values) editor.Hide();
        Hide();
    }

    private bool? ChooseExit(int active)
    {
        // The workbench is used as owner only while it is visible; otherwise the dialog centres on
        // the screen.
        var dialog = new ExitDialog
        {
            Owner = IsVisible ? this : null,
            WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        dialog.Message.Text = active > 0
            ? $"还有 {active} 个上传队列未结束。放到托盘可继续上传，直接关闭会中断任务。"
            : "放到托盘后，可以从任务栏通知区域重新打开。";
        // Stays null when the dialog is dismissed with Escape or the title-bar close, which
        // callers treat as "do nothing".
        bool? choice = null;
        dialog.ExitButton.Click += (_, _) => { choice = true; dialog.Close(); };
        dialog.TrayButton.Click += (_, _) => { choice = false; dialog.Close(); };
        dialog.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };
        dialog.ShowDialog();
        return choice;
    }

    private void ExitFromTray()
    {
        if (_closing) return;
        var active = _tools.Sum(tool => tool._activeQueues);
        // With no active child queues, exiting from the tray needs no confirmation.
        if (active > 0)
        {
            var choice = ChooseExit(active);
            if (choice is not true)
            {
                if (choice is false) HideToTray();
                return;
            }
        }
        _exitRequested = true;
        Close();
    }

    private static bool IsTrustedUri(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(uri.IdnHost, AssetHost, StringComparison.OrdinalIgnoreCase) &&
            uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// async void, so every failure is caught here and shown in the startup panel instead of
    /// escaping to the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_started) return;
        _started = true;
        try
        {
            var webRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "web"));
            if (!File.Exists(Path.Combine(webRoot, "index.html"))) throw new InvalidOperationException("缺少 web/index.html。请重新构建，或把完整 web 目录放在程序旁。");

            var userData = Path.Combine(_directory, "WebView2");
            // These switches turn off background and occlusion throttling, so timers in hidden or
            // covered windows keep running at normal speed.
            var options = new CoreWebView2EnvironmentOptions(
                "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                "--disable-backgrounding-occluded-windows --disable-features=CalculateNativeWinOcclusion,IntensiveWakeUpThrottling");
            // Popups reuse the opener's environment; other windows create one whose user data
            // lives under the workspace directory.
            var environment = _environment ?? await CoreWebView2Environment.CreateAsync(null, userData, options);
            await Browser.EnsureCoreWebView2Async(environment);
            // The window may have closed during the awaits, so each await is followed by a close
            // check.
            if (_closing) return;
            if (_workbench is null) await StartPresence();
            if (_closing) return;

            var core = Browser.CoreWebView2;
            DesktopZoom.Attach(Browser);
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.SetVirtualHostNameToFolderMapping(AssetHost, webRoot, CoreWebView2HostResourceAccessKind.Deny);
            // Top-level navigations away from the trusted host are cancelled.
            core.NavigationStarting += (_, args) => args.Cancel = !IsTrustedUri(args.Uri);
            // Block third-party subframes as well.
            core.FrameNavigationStarting += (_, args) => args.Cancel = !IsTrustedUri(args.Uri);
            // New-window requests become tool windows via OpenToolWindow instead of default
            // popups.
            core.NewWindowRequested += OpenToolWindow;
            core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, args) => args.Cancel = true;
            // Every request passes through this filter. Anything not on the trusted host gets an
            // empty 403 response with no-store, so no external content loads.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, args) =>
            {
                if (IsTrustedUri(args.Request.Uri)) return;
                args.Response = environment.CreateWebResourceResponse(new MemoryStream(Array.Empty<byte>()), 403,
                    "Blocked by local host policy", "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
            };
            core.WebMessageReceived += OnWebMessageReceived;
            core.ProcessFailed += (_, args) =>
            {
                CrashLog.Write("webview " + args.ProcessFailedKind);
                if (_closing) return;
                // A crashed renderer is reloaded in place; if the browser process itself exits,
                // the window shows an error instead.
                if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        try { if (!_closing) Browser.CoreWebView2?.Reload(); }
                        catch (Exception exception) { CrashLog.Write("reload", exception); }
                    });
                else if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    _ = Dispatcher.InvokeAsync(() => { if (!_closing) ShowStartupError("界面进程已退出，请关闭并重新打开此窗口。"); });
            };
            core.NavigationCompleted += (_, args) =>
            {
                // A successful load hides the startup panel and sends the current shop connections
                // to the new page.
                if (args.IsSuccess)
                {
                    StartupPanel.Visibility = Visibility.Collapsed;
                    PublishPresence();
                }
                else ShowStartupError("本地界面未能加载：" + args.WebErrorStatus);
            };
            // Without a popup, the window navigates itself. Account windows add their lower-cased
            // page key as a query flag, for example ?account=1.
            if (_popup is null)
                Browser.Source = new Uri(IsAccountWindow
                    ? $"https://{AssetHost}/index.html?{_accountPage!.ToLowerInvariant()}=1" : StartUrl);
            else
            {
                core.DocumentTitleChanged += (_, _) => Title = core.DocumentTitle;
                core.WindowCloseRequested += (_, _) => Dispatcher.BeginInvoke(Close);
                // Assigning the core to the request makes the opener's page load into this window.
                _popup.NewWindow = core;
            }
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowStartupError("未检测到 Microsoft Edge WebView2 Runtime。请从 Microsoft 官方页面安装 Evergreen Runtime 后重新启动。安装地址见 README.txt。");
        }
        catch (Exception exception)
        {
            ShowStartupError("桌面工作空间启动失败。" + Environment.NewLine + exception.Message);
        }
        finally
        {
            _popup = null;
            _popupDeferral?.Complete();
            _popupDeferral = null;
        }
    }

    /// <summary>
    /// Taken in OpenToolWindow before Show and completed at the end of OnLoaded.
    /// </summary>
    private CoreWebView2Deferral? _popupDeferral;

    private void OpenToolWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marked handled first, so a rejected request opens nothing at all.
        args.Handled = true;
        if (_closing || _workbench is not null || !IsTrustedUri(args.Uri)) return;
        var uri = new Uri(args.Uri);
        var browserTool = uri.Query == "?tool=browser&shop=0";
        // Only /index.html is allowed, with exactly one of: templates or browser with shop=0, or a
        // listed tool with a positive shop id without a leading zero, such as
        // ?tool=pricing&shop=12.
        if (uri.AbsolutePath != "/index.html" ||
            uri.Query != "?tool=templates&shop=0" && !browserTool &&
            !Regex.IsMatch(uri.Query, @"^\?tool=(listing|pricing|pricing-templates|compliance|compliance-templates|confirm|activity|promotion|jit|regions|customs|customs-templates|upload|templates)&shop=[1-9][0-9]*$"))
            return;
        var templateTool = uri.Query.StartsWith("?tool=templates&", StringComparison.Ordinal) ||
            uri.Query.StartsWith("?tool=pricing-templates&", StringComparison.Ordinal);
        var pricingTool = uri.Query.StartsWith("?tool=pricing&", StringComparison.Ordinal);
        var complianceTool = uri.Query.StartsWith("?tool=compliance&", StringComparison.Ordinal);
        var customsTool = uri.Query.StartsWith("?tool=customs&", StringComparison.Ordinal);
        var customsTemplateTool = uri.Query.StartsWith("?tool=customs-templates&", StringComparison.Ordinal);
        var complianceTemplateTool = uri.Query.StartsWith("?tool=compliance-templates&", StringComparison.Ordinal);
        var window = new MainWindow(_team, _directory, this, args, Browser.CoreWebView2.Environment!)
        {
            Width = customsTool ? 602 : customsTemplateTool ? Math.Min(1154, SystemParameters.WorkArea.Width) :
                browserTool ? 660 : complianceTool ? 640 : complianceTemplateTool ? Math.Min(1120, SystemParameters.WorkArea.Width) :
                templateTool ? Math.Min(1440, SystemParameters.WorkArea.Width * 0.9) :
                pricingTool || uri.Query.StartsWith("?tool=upload&") ? 820 : 1020,
            Height = customsTool || customsTemplateTool ? Math.Min(860, SystemParameters.WorkArea.Height) :
                browserTool ? 240 : complianceTool || complianceTemplateTool ? Math.Min(850, SystemParameters.WorkArea.Height) :
                templateTool ? Math.Min(850, SystemParameters.WorkArea.Height * 0.9) :
                pricingTool ? Math.Min(800, SystemParameters.WorkArea.Height) : 770,
            MinWidth = 540,
            MinHeight = browserTool ? 200 : 430,
            Title = "源创POD",
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        // The deferral keeps the request open until the new window's WebView is ready to take it
        // in OnLoaded.
        window._popupDeferral = args.GetDeferral();
        SessionLog.Write("Opened tool " + uri.Query);
        _tools.Add(window);
        window.Show();
    }

    private void ShowStartupError(string message)
    {
        StartupMessage.Text = message;
        StartupPanel.Visibility = Visibility.Visible;
    }

    private string UploadFilePreference(string route, string kind)
    {
        // Reads the shop id from the text after the upload route prefix. It must be positive and
        // exist among the shop items, and a session is required.
        if (!_team.HasSession || !int.TryParse(route.AsSpan("/index.html?tool=upload&shop=".Length), out var shop) || shop <= 0 ||
            _shell.Load()["shops"]?["items"]?.AsArray().Any(item => item is not null && item["id"]?.GetValue<int>() == shop) != true)
            throw new BridgeException("invalid_shop", "该上架窗口没有有效的店铺。");
        // Gives one remembered file per shop and kind, for example shop 12 gives "12." followed by
        // the kind, inside upload-selections.
        return Path.Combine(_directory, "upload-selections", $"{shop}.{kind}");
    }

    private static void RememberUploadFile(string preference, string path)
    {
        // Best effort: write failures are logged, never thrown to the page.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(preference)!);
            File.WriteAllText(preference, path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SessionLog.Write("Could not remember upload selection (" + exception.GetType().Name + ")", true);
        }
    }

    private static void RequireActiveShop(JsonObject state, int shop)
    {
        // Throws when the given shop is not the currently selected one.
        if (state["shops"]?["selectedId"]?.GetValue<int>() != shop)
            throw new ShellException("shop_inactive", "已切换店铺，请在当前店铺工作区操作。");
    }

    private async Task OpenShopGrant(int shop, string grant, CancellationToken stop,
        (ProcessStartInfo, int?)? prepared = null, bool requireActive = true, bool openWindow = false)
    {
        // Child windows use the workbench's presence, since only the workbench runs one.
        var presence = (_workbench ?? this)._presence;
        var state = await Task.Run(_shell.ReadState, stop);
        if (requireActive) RequireActiveShop(state, shop);
        // The config is prepared for the requested id before it is mapped to its session shop.
        var config = prepared ?? await Task.Run(() => ShopBrowser.Prepare(state, _directory, shop, null), stop);
        shop = ShellStore.SessionShopId(state, shop);
        // With openWindow, the grant goes into the launcher URL of a newly opened browser and is
        // not dispatched through presence.
        if (openWindow)
        {
            await Task.Run(() => ShopExtensionPackage.Ensure(ShopExtensionPackage.Root, ShopExtension.Register), stop);
            var startUrl = ShopExtension.Launcher(ShopBrowser.BrowserKind(config.Item1.FileName), false, grant);
            if (presence is not null)
                startUrl += "&presence=" + presence.Binding(shop);
            await ShopBrowser.OpenAsync(config, startUrl, stop);
            return;
        }
        if (presence is null)
            throw new ShellException("shop_offline", "店铺助手尚未连接。");
        // With no background connected, the shop browser is started first. With one running, its
        // network settings must still match the prepared config.
        if (!presence.HasBackground(shop))
        {
            await Task.Run(() => ShopExtensionPackage.Ensure(ShopExtensionPackage.Root, ShopExtension.Register), stop);
            await ShopBrowser.OpenAsync(config, null, stop);
        }
        else if (!ShopBrowser.MatchesNetwork(config.Item1))
            throw new ShellException("proxy_changed", "店铺浏览器或代理配置已变更。请退出旧店铺浏览器进程，再检测连接。");
        // The grant is dispatched only after the browser checks above pass.
        await presence.Dispatch(shop, grant, stop);
    }

    private void Reply(string id, bool ok, object? data = null, object? error = null)
    {
        try
        {
            // Replies go only to a live page on the trusted host; otherwise they are dropped.
            if (_closing || Browser.CoreWebView2 is not { } core || !IsTrustedUri(core.Source)) return;
            var envelope = JsonSerializer.Serialize(new { id, ok, data, error });
            core.PostWebMessageAsJson(envelope);
        }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException or COMException or NotSupportedException)
        {
            // The page or WebView disappeared between validation and reply.
        }
    }

    /// <summary>
    /// Requires an object payload with a string value under key that is non-blank, at most
    /// maxLength characters and free of control characters; for example, "a\tb" fails because of
    /// the tab.
    /// </summary>
    private static string RequiredString(JsonElement payload, string key, int maxLength)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty(key, out var value) ||
            value.ValueKind != JsonValueKind.String)
            throw new BridgeException("invalid_payload", "缺少有效的 " + key + " 字段。");
        var text = value.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) || text.Length > maxLength || text.Any(char.IsControl))
            throw new BridgeException("invalid_payload", key + " 字段不符合要求。");
        return text;
    }

    private object? PickProductImage()
    {
        if (_dialogOpen) throw new BridgeException("dialog_busy", "请先完成当前文件对话框。");
        _dialogOpen = true;
        try
        {
            var picker = new OpenFileDialog { Title = "选择商品图片", Filter = "商品图片 (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", Multiselect = false, CheckFileExists = true };
            if (picker.ShowDialog(this) != true) return new { canceled = true };
            // The extension is checked again after the dialog returns, ignoring case.
            var extension = Path.GetExtension(picker.FileName).ToLowerInvariant();
            if (extension is not (".png" or ".jpg" or ".jpeg"))
                throw new BridgeException("image_type_not_supported", "请选择 PNG 或 JPEG 商品图片。");

            var info = new FileInfo(picker.FileName);
            if (info.Length == 0 || info.Length > MaxImageBytes)
                throw new BridgeException("image_too_large", "图片不能为空，且不能超过 5 MB。");

            using var source = File.OpenRead(picker.FileName);
            BitmapDecoder decoder;
            // DelayCreation reads the header and dimensions without decoding the pixels; any
            // decoder error becomes invalid_image.
            try { decoder = BitmapDecoder.Create(source, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None); }
            catch (Exception) { throw new BridgeException("invalid_image", "无法读取这张图片，请选择有效的 PNG 或 JPEG 文件。"); }
            var frame = decoder.Frames[0];
            var width = frame.PixelWidth;
            var height = frame.PixelHeight;
            if (width <= 0 || height <= 0 || width > 12_000 || height > 12_000 ||
                checked((long)width * height) > MaxSourcePixels)
                throw new BridgeException("image_dimensions_exceeded", "图片尺寸过大，请先缩小图片。");

            // The decoder has already read from the stream, so it is rewound before the full
            // decode.
            source.Position = 0;
            // The longest side is scaled down to 512 and never enlarged. For example, 3000 x 2000
            // gives scale 0.1707 and 512 x 341, while 400 x 300 stays the same.
            var scale = Math.Min(1.0, 512.0 / Math.Max(width, height));
            var outWidth = Math.Max(1, (int)Math.Round(width * scale));
            var outHeight = Math.Max(1, (int)Math.Round(height * scale));
            var source2 = new BitmapImage();
            source2.BeginInit();
            source2.CacheOption = BitmapCacheOption.OnLoad;
            source2.DecodePixelWidth = outWidth;
            source2.DecodePixelHeight = outHeight;
            source2.StreamSource = source;
            source2.EndInit();
            source2.Freeze();

            var visual = new System.Windows.Media.DrawingVisual();
            using (var drawing = visual.RenderOpen())
            {
                // A white rectangle is drawn first, so transparent PNG areas come out white in the
                // JPEG.
                drawing.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, outWidth, outHeight));
                drawing.DrawImage(source2, new System.Windows.Rect(0, 0, outWidth, outHeight));
            }

            var rendered = new System.Windows.Media.Imaging.RenderTargetBitmap(outWidth, outHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rendered.Render(visual);
            rendered.Freeze();
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered));

            using var outputMemory = new MemoryStream();
            encoder.Save(outputMemory);
            // The base64 data URL will be about a third larger than this 1 MiB cap.
            if (outputMemory.Length > 1_048_576) throw new BridgeException("thumbnail_too_large", "图片预览过大，请选择另一张图片。");

            return new
            {
                canceled = false,
                fileName = Path.GetFileName(picker.FileName),
                mimeType = "image/jpeg",
                width = outWidth,
                height = outHeight,
                dataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(outputMemory.ToArray())
            };
        }
        finally { _dialogOpen = false; }
    }

    private async Task<object> SaveTextAsync(JsonElement payload, bool templateWindow)
    {
        if (_dialogOpen) throw new BridgeException("dialog_busy", "请先完成当前文件对话框。");
        // The payload is validated before any dialog opens, and without setting _dialogOpen.
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("content", out var contentElement) ||
            contentElement.ValueKind != JsonValueKind.String)
            throw new BridgeException("invalid_payload", "缺少 content 文本内容。");

        var content = contentElement.GetString() ?? string.Empty;
        // JSON exports from template windows are exempt from the 1 MB export limit.
        if ((!templateWindow || !payload.TryGetProperty("mimeType", out var mimeType) ||
            mimeType.GetString() != "application/json") &&
            Encoding.UTF8.GetByteCount(content) > MaxExportBytes)
            throw new BridgeException("export_too_large", "单次文本导出不能超过 1 MB。");
        // Used unless the page supplies a name that has no path parts, is 1 to 120 characters
        // long, has no invalid characters and ends in .txt, .csv or .json.
        var savedName = "prinofen-export.txt";
        if (payload.TryGetProperty("fileName", out var nameElement) && nameElement.ValueKind == JsonValueKind.String)
        {
            var name = Path.GetFileName(nameElement.GetString() ?? string.Empty);
            if (name.Length is > 0 and <= 120 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                TextExtensions.Contains(Path.GetExtension(name))) savedName = name;
        }

        _dialogOpen = true;
        try
        {
            var dialog = new SaveFileDialog
            {
                Title = "导出源创POD记录",
                FileName = savedName,
                Filter = "文本文件 (*.txt)|*.txt|CSV 文件 (*.csv)|*.csv|JSON 文件 (*.json)|*.json",
                FilterIndex = Path.GetExtension(savedName).ToLowerInvariant() switch
                {
                    ".csv" => 2,
                    ".json" => 3,
                    _ => 1,
                },
                DefaultExt = Path.GetExtension(savedName),
                AddExtension = true,
                CheckPathExists = true,
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(this) != true) return new { canceled = true };

            var extension = Path.GetExtension(dialog.FileName);
            // The user can type any name in the dialog, so the extension is checked again on the
            // chosen path.
            if (!TextExtensions.Contains(extension))
                throw new BridgeException("extension_not_allowed", "只支持导出 TXT、CSV 或 JSON 文本文件。");

            // CSV files get a UTF-8 byte order mark; TXT and JSON files are written without one.
            var encoding = new UTF8Encoding(extension.Equals(".csv", StringComparison.OrdinalIgnoreCase));
            await File.WriteAllTextAsync(dialog.FileName, content, encoding);
            return new { canceled = false, fileName = Path.GetFileName(dialog.FileName), saved = true };
        }
        finally { _dialogOpen = false; }
    }

    /// <summary>
    /// Accepts 1 to 19 digits without a leading zero, for example "123" but not "0" or "01". \A and
    /// \z anchor the whole string, so even a trailing newline fails.
    /// </summary>
    internal static bool IsNumericId(string? id) => id is not null && Regex.IsMatch(id, @"\A[1-9][0-9]{0,18}\z");
}
