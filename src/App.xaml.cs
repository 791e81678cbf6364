using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;

namespace ObtaRix.Desktop;

/// <summary>应用入口。负责启动前的账号 READY 鉴权与单实例管理。</summary>
public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the owned mutex stays referenced for the life of the process.
    /// </summary>
    private static Mutex? _single;
    /// <summary>
    /// A second instance sets this event, and its wait registration then runs ShowRunning on the UI
    /// thread.
    /// </summary>
    private static EventWaitHandle? _showSignal;

    /// <summary>显示/恢复「正在运行」的窗口：主窗口优先通过 RestoreFromTray 脱离托盘；
    /// 若非主窗口在前台，则只激活该窗口，不影响主窗口。</summary>
    private void ShowRunning()
    {
        // Before login finishes, MainWindow is not yet a MainWindow, so control falls through to
        // the first visible window.
        if (MainWindow is MainWindow main)
        {
            main.RestoreFromTray();
            return;
        }
        foreach (Window window in Windows)
        {
            if (window.IsVisible)
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Activate();
                return;
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SessionLog.Finish();
        base.OnExit(e);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Set before the base call, so the flag is already true while the session-ending event is
        // handled.
        ObtaRix.Desktop.MainWindow.SessionEnding = true;
        base.OnSessionEnding(e);
    }

    internal static readonly System.Collections.Generic.Dictionary<string, string> AccountPages = new()
    {
        ["Account"] = "个人中心",
        ["Team"] = "团队管理",
        ["Membership"] = "会员管理"
    };

    /// <summary>
    /// Does nothing unless the installer ships beside the executable or when a runtime is already
    /// found; otherwise it installs silently, waits, and probes once more.
    /// </summary>
    private static async Task EnsureBundledWebViewAsync()
    {
        var setupPath = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebView2RuntimeInstallerX64.exe");
        if (!File.Exists(setupPath))
        {
            return;
        }
        try
        {
            // The returned version is unused; the call is only a probe that throws
            // WebView2RuntimeNotFoundException when no runtime exists.
            Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
        }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            var install = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupPath, "/silent /install")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("无法启动内置 WebView2 安装程序。");
            using (install)
            {
                await install.WaitForExitAsync();
                try { Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException ex)
                {
                    // The exit code is included because a finished installer does not prove the
                    // runtime is now present.
                    throw new InvalidOperationException($"WebView2 离线安装未完成（退出码 {install.ExitCode}）。", ex);
                }
            }
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Chrome starts a native messaging host with the caller's origin as its first argument,
        // which routes this launch into relay mode.
        if ((e.Args.FirstOrDefault()?.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            TaskScheduler.UnobservedTaskException += static (_, args) => args.SetObserved();
            // In relay mode every error is swallowed and the process shuts down, so no crash log
            // or dialog appears.
            DispatcherUnhandledException += (_, args) =>
            {
                args.Handled = true;
                Shutdown();
            };
            try
            {
                // An origin missing from the allow list skips the relay and goes straight to
                // Shutdown.
                if (ShopExtension.AllowedOrigins.Contains(e.Args[0], StringComparer.Ordinal))
                {
                    await ShopExtension.Relay();
                }
            }
            catch
            {
            }
            finally
            {
                Shutdown();
            }
            return;
        }
        DispatcherUnhandledException += (_, args) =>
        {
            CrashLog.Write("ui", args.Exception);
            args.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            CrashLog.Write("task", args.Exception);
            args.SetObserved();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => CrashLog.Write("fatal", args.ExceptionObject as Exception);

        // With initiallyOwned true, createdNew is false when another process already holds the
        // name, and this process then does not own it.
        _single = new Mutex(true, @"Local\ObtaRix.App", out var createdNew);
        if (!createdNew)
        {
            // 已有实例时把它唤回最前，再静默退出。
            try
            {
                using var signal = EventWaitHandle.OpenExisting(@"Local\ObtaRix.Show");
                signal.Set();
            }
            catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException) { }
            Shutdown();
            return;
        }

        SessionLog.Start(SessionLog.LogDirectory);

        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\ObtaRix.Show");
        // executeOnlyOnce is false, so the callback stays registered; the auto-reset event wakes
        // it once for each Set.
        ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) =>
            Dispatcher.BeginInvoke(ShowRunning), null, Timeout.Infinite, false);

        TeamClient? client = null;
        try
        {
            await EnsureBundledWebViewAsync();
            try
            {
                // Runs off the UI thread; IO and access errors are ignored, so startup continues
                // without the package.
                await Task.Run(() => ShopExtensionPackage.Ensure(ShopExtensionPackage.Root, ShopExtension.Register));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            client = new TeamClient();
            JsonNode? session = null;
            var restored = false;
            var failure = "";
            // restored becomes true only when the stored session answers the "me" request;
            // otherwise its error text is shown in the login window.
            if (client.HasSession)
            {
                try
                {
                    session = await client.Request(JsonSerializer.SerializeToElement(new { flow = "me" }));
                    restored = true;
                }
                catch (ShellException ex) { failure = ex.Message; }
            }
            if (session is null)
            {
                var login = new TeamLoginWindow(client) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                login.SetMessage(failure);
                login.Show();
                var loginResult = await login.Completion.Task;
                // A cancelled login disposes the client and ends the app without showing the main
                // window.
                if (loginResult["cancelled"].GetValue<bool>())
                {
                    client.Dispose();
                    Shutdown();
                    return;
                }
                session = loginResult["snapshot"]!;
            }
            // restored is passed on as resumed, which lets a resumed session claim the legacy root
            // without a prompt.
            var main = new MainWindow(client, AccountWorkspace.Resolve(session!, restored));
            MainWindow = main;
            // From here the app closes when the main window closes.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }
        catch (Exception ex)
        {
            // Any startup failure, including one from Resolve, disposes the client, reports the
            // message and exits.
            client?.Dispose();
            MessageBox.Show("启动失败：" + ex.Message, "ObtaRix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }
}
