using WinForms = System.Windows.Forms;

namespace ObtaRix.Desktop;

/// <summary>The workbench's notification-area icon: double-click or 打开 restores, 退出 exits.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon icon;

    internal TrayIcon(Action restore, Action exit)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("打开", null, (_, _) => restore());
        menu.Items.Add("退出", null, (_, _) => exit());
        icon = new WinForms.NotifyIcon
        {
            Text = "源创POD",
            // The program's own icon, or the system's application icon when it has none.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => restore();
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
    }
}
