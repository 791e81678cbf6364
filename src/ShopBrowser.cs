/*
 * Builds and launches a dedicated Chrome or Edge profile for each shop, and works out the
 * shop-related links it opens. Prepare resolves the browser, the profile folder and the proxy
 * flags into a reusable ProcessStartInfo with a fixed argument order: profile first, network
 * second, destination last. OpenAsync and MatchesNetwork rely on that order. OpenAsync serialises
 * launches per config with a lock and per profile with a named mutex before Launch starts the
 * browser. Launch refuses a proxy change while the profile is still in use, then records the
 * network it used in pod-network.txt.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ObtaRix.Desktop;

sealed class ShellException : Exception
{
    /// <summary>
    /// Takes the wire code verbatim, unlike the category-based constructor below.
    /// </summary>
    public ShellException(string code, string message) : base(message) => Code = code;

    /// <summary>
    /// The team client's form: the code is derived from the category, and a bare message is a
    /// service that could not be reached.
    /// </summary>
    public ShellException(string message, ErrorCode error = ErrorCode.Unavailable, Exception? inner = null)
        : base(message, inner) => Code = error switch
        {
            ErrorCode.InvalidPayload => "invalid_payload",
            ErrorCode.Authentication => "unauthenticated",
            ErrorCode.Conflict => "conflict",
            ErrorCode.QuotaExceeded => "quota_exceeded",
            ErrorCode.Unavailable => "team_unavailable",
            _ => "internal_error"
        };

    public string Code { get; }
}

enum ErrorCode { Unavailable, InvalidPayload, Internal, Authentication, Conflict, QuotaExceeded }

static partial class ShopBrowser
{
    /// <summary>
    /// Yields the ids of shops flagged auto and not hidden; a missing shops list gives an empty
    /// sequence. Each selected entry must carry an integer id.
    /// </summary>
    internal static IEnumerable<int> AutomaticShopIds(JsonObject state) =>
        state["shops"]?["items"]?.AsArray()
            .Where(shop => shop?["auto"]?.GetValue<bool>() == true && shop?["hidden"]?.GetValue<bool>() != true)
            .Select(shop => shop!["id"]!.GetValue<int>()) ?? [];

    /// <summary>
    /// Storefront links prefer the session's mall id over the saved shopId. The id must be a
    /// decimal of 1 to 19 digits without a leading zero, so "123" passes while "0123" or "" raises
    /// mall_id_missing.
    /// </summary>
    internal static string ShortcutUrl(JsonObject state, int id, string target, string? sessionMallId = null) =>
        target switch
        {
            "customs" => "https://agentseller.temu.com/govern/suit-property-v2",
            "compliance" => "https://agentseller.temu.com/govern/dashboard",
            "storefront" =>
                (state["shops"]?["items"]?.AsArray()
                    .FirstOrDefault(s => s?["id"]?.GetValue<int>() == id)
                    ?? throw new ShellException("not_found", "店铺不存在。")) is var shop
                && (sessionMallId ?? shop["shopId"]?.GetValue<string>() ?? "") is var mallId
                && Regex.IsMatch(mallId, "\\A[1-9][0-9]{0,18}\\z")
                    ? "https://www.temu.com/mall.html?mall_id=" + mallId
                    : throw new ShellException("mall_id_missing", "请先填写这家店的平台店铺 ID。"),
            _ => throw new ShellException("invalid_target", "此店铺入口不存在。")
        };

    /// <summary>
    /// Requires an absolute path to an existing file. The file name is compared case-insensitively
    /// but the product name exactly, and the result becomes the profile's subfolder name in
    /// Prepare.
    /// </summary>
    internal static string BrowserKind(string path)
    {
        if (!Path.IsPathFullyQualified(path) || !File.Exists(path))
            throw new ShellException("browser_missing", "找不到浏览器程序，请重新选择。");
        var info = FileVersionInfo.GetVersionInfo(path);
        return (Path.GetFileName(path).ToLowerInvariant(), info.ProductName) switch
        {
            ("chrome.exe", "Google Chrome") => "Chrome",
            ("msedge.exe", "Microsoft Edge") => "Edge",
            _ => throw new ShellException("browser_unsupported", "请选择 Google Chrome 或 Microsoft Edge。")
        };
    }

    internal static (ProcessStartInfo Start, int? AvatarIndex) Prepare(
        JsonObject state, string directory, int id, JsonObject? details = null)
    {
        // Existence is checked against the id as passed, before it is replaced by the session shop
        // id.
        if (id <= 0 || state["shops"]?["items"]?.AsArray().Any(s => s?["id"]?.GetValue<int>() == id) != true)
            throw new ShellException("not_found", "店铺不存在。");
        id = ShellStore.SessionShopId(state, id);
        details ??= ShellStore.ShopDetails(state["shopLogins"]?[id.ToString()]);
        var browserPath = details["browserPath"]?.GetValue<string>();
        // A browser set on the shop overrides the global choice.
        if (string.IsNullOrEmpty(browserPath)) browserPath = state["browser"]?.GetValue<string>();
        if (string.IsNullOrEmpty(browserPath))
            throw new ShellException("browser_missing", "请先在「浏览器设置」选择 Chrome 或 Edge。");

        // For example shop 7 with Chrome gives directory\ShopBrowsers\7\Chrome. BrowserKind also
        // validates the executable before anything is started.
        var profile = Path.Combine(directory, "ShopBrowsers", id.ToString(), BrowserKind(browserPath));
        var start = new ProcessStartInfo(browserPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(browserPath)!
        };
        start.ArgumentList.Add("--user-data-dir=" + profile);
        var proxy = details["proxy"]?.GetValue<string>();
        if (string.IsNullOrEmpty(proxy))
            start.ArgumentList.Add("--no-proxy-server");
        else
        {
            if (!IsProxyUri(proxy, out var proxyUri))
                throw new ShellException("invalid_proxy", "请重新配置该店铺的代理。");
            // A SOCKS5 proxy with a user name is rejected outright, because Chrome and Edge take
            // no credentials for it.
            if (proxyUri.Scheme == "socks5" && !string.IsNullOrEmpty(details["proxyUser"]?.GetValue<string>()))
                throw new ShellException("proxy_auth", "此浏览器不支持 SOCKS5 密码认证，请使用 HTTP 认证代理。");
            // Only the scheme and authority reach the browser, so any path or query in the
            // configured value is dropped.
            start.ArgumentList.Add("--proxy-server=" + proxyUri.GetLeftPart(UriPartial.Authority));
        }
        start.ArgumentList.Add("--no-first-run");
        start.ArgumentList.Add("--no-default-browser-check");
        // This must stay the last argument: OpenAsync overwrites ArgumentList[^1] on every launch.
        start.ArgumentList.Add("https://seller.kuajingmaihuo.com/"); // Template; destination is set per launch.
        return (start, ShellStore.SavedAvatar(state, id, details));
    }

    internal static Task OpenAsync((ProcessStartInfo Start, int? AvatarIndex) config, string? destination, CancellationToken stop)
    {
        return Task.Run(() =>
        {
            var start = config.Start;
            // Each launch rewrites the arguments of the config, so a reused config is launched by
            // one call at a time.
            lock (start)
            {
                // A null destination starts the browser with no window and also marks the launch
                // as background for Launch.
                start.ArgumentList[^1] = destination ?? "--no-startup-window";
                var profile = start.ArgumentList[0].Substring("--user-data-dir=".Length);
                var network = start.ArgumentList[1];
                // The path is uppercased and hashed into a fixed-length hex name. Paths that
                // differ only in case then share one mutex, and no backslash enters the name.
                var gateName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(profile.ToUpperInvariant())));
                using var gate = new Mutex(false, @"Local\ObtaRix.ShopBrowser." + gateName);
                try
                {
                    if (!gate.WaitOne(TimeSpan.FromSeconds(3)))
                        throw new ShellException("profile_busy", "店铺浏览器正在启动，请稍后重试。");
                }
                catch (AbandonedMutexException) { /* Previous process ended; its OS handles were closed. */ }
                try
                {
                    stop.ThrowIfCancellationRequested();
                    var launchProfile = TaskbarProfileDirectory(profile, true);
                    start.ArgumentList[0] = "--user-data-dir=" + launchProfile;
                    Launch(start, launchProfile, network, config.AvatarIndex, destination is null);
                }
                finally
                {
                    // Restores the base profile so the config keeps the same argument 0 for later
                    // calls and for MatchesNetwork.
                    start.ArgumentList[0] = "--user-data-dir=" + profile;
                    gate.ReleaseMutex();
                }
            }
        }, stop);
    }

    internal static bool MatchesNetwork(ProcessStartInfo start)
    {
        // Locking on the config waits out any OpenAsync that has temporarily swapped argument 0.
        lock (start)
        {
            var profile = start.ArgumentList[0].Substring("--user-data-dir=".Length);
            var networkPath = Path.Combine(TaskbarProfileDirectory(profile, false), "pod-network.txt");
            // Returns true only when a network file exists and holds exactly the current network
            // argument.
            return File.Exists(networkPath) && File.ReadAllText(networkPath) == start.ArgumentList[1];
        }
    }

    internal static async Task RefreshAvatarAsync(JsonObject state, string directory, int id)
    {
        try
        {
            var prepared = await Task.Run(() =>
            {
                var store = Prepare(state, directory, id);
                var profile = TaskbarProfileDirectory(store.Start.ArgumentList[0].Substring("--user-data-dir=".Length), false);
                // A profile without "Local State" has never been run, so there is nothing to
                // refresh; the nullable cast fixes the lambda's result type.
                if (!File.Exists(Path.Combine(profile, "Local State"))) return ((string, string, string)?)null;
                ApplyShopProfilePreferences(profile, store.AvatarIndex);
                return Path.GetFileName(profile).StartsWith("Edge.", StringComparison.Ordinal)
                    ? EdgeShopShortcut.Ensure(store.Start, profile, store.AvatarIndex) : null;
            });
            if (prepared != null) await EdgeShopShortcut.ApplyWindowIconAsync(prepared.Value.Item2, prepared.Value.Item3);
        }
        catch (Exception ex)
        {
            // Failures are only logged by exception type, so a refresh never surfaces an error to
            // the caller.
            Trace.TraceWarning("Shop avatar refresh deferred ({0}).", ex.GetType().Name);
        }
    }

    private static void Launch(ProcessStartInfo start, string profile, string network, int? avatarIndex,
                               bool background)
    {
        var networkPath = Path.Combine(profile, "pod-network.txt");
        // A changed network needs the browser closed. An exclusive open of lockfile fails while
        // the profile is in use, and a missing lockfile counts as closed.
        if (File.Exists(networkPath) && File.ReadAllText(networkPath) != network)
        {
            try
            {
                using (File.Open(Path.Combine(profile, "lockfile"), FileMode.Open, FileAccess.Read, FileShare.None)) { }
            }
            catch (FileNotFoundException) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ShellException("profile_busy", "请先关闭该店铺浏览器，再打开以应用新代理。");
            }
            // Even when the lock is free, a network file rewritten less than 3 seconds ago refuses
            // the switch.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(networkPath) < TimeSpan.FromSeconds(3))
                throw new ShellException("profile_busy", "请关闭该店铺浏览器，稍后重新打开以应用新代理。");
        }
        ApplyShopProfilePreferences(profile, avatarIndex);
        // Written after the checks pass, so the next launch compares against this network.
        File.WriteAllText(networkPath, network);
        // Only foreground Edge launches go through the shortcut. If the shortcut throws, the
        // launch falls back to starting the executable directly.
        if (!background && Path.GetFileName(start.FileName).Equals("msedge.exe", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var shortcut = EdgeShopShortcut.Ensure(start, profile, avatarIndex);
                if (shortcut != null)
                {
                    // Keep the stable argument vector separate from the process we are handing off to Explorer.
                    var open = new ProcessStartInfo(shortcut.Value.Item1) { UseShellExecute = true };
                    // Passes only the destination. Profile and network flags are not added here.
                    open.ArgumentList.Add(start.ArgumentList[^1]);
                    using (Process.Start(open))
                        _ = EdgeShopShortcut.ApplyWindowIconAsync(shortcut.Value.Item2, shortcut.Value.Item3);
                    return;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Edge taskbar shortcut unavailable ({0}).", ex.GetType().Name);
            }
        }
        // The Process object is disposed right away, and the browser keeps running.
        using var process = Process.Start(start) ?? throw new ShellException("start_failed", "浏览器启动失败。");
    }

    /// <summary>
    /// Returns the existing child or stores a new empty object under the key. AsObject throws if
    /// the key holds a non-object node.
    /// </summary>
    internal static JsonObject EnsureObject(JsonObject parent, string key) => (parent[key] ??= new JsonObject()).AsObject();
}
