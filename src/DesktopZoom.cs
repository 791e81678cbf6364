/*
 * Keeps a WebView2 zoom between 0.8 and 1.5, turns off pinch zoom, and maps Ctrl+0 to 100%.
 */
using System;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;

namespace ObtaRix.Desktop;

/// <summary>桌面版页面缩放：约束 80%～150%，Ctrl+0 恢复 100%。</summary>
internal static class DesktopZoom
{
    internal static void Attach(WebView2 view)
    {
        view.CoreWebView2.Settings.IsPinchZoomEnabled = false;
        view.ZoomFactorChanged += (_, _) => Clamp(view);
        view.PreviewKeyDown += (_, e) =>
        {
            // Only bare Ctrl matches, so Ctrl+Shift+0 is ignored.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.D0 or Key.NumPad0)
            {
                view.ZoomFactor = 1.0;
                e.Handled = true;
            }
        };
        Clamp(view);
    }

    private static void Clamp(WebView2 view)
    {
        var factor = view.ZoomFactor;
        var clamped = Math.Clamp(factor, 0.8, 1.5);
        // Writing only when out of range (1.7 becomes 1.5) keeps the resulting change event from
        // looping.
        if (clamped != factor)
        {
            view.ZoomFactor = clamped;
        }
    }
}
