using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace GalneTro.Desktop.WinUI.Dialogs.Internal;

/// <summary>
/// Window handling shared by the dialog windows. A zero owner handle is allowed: the dialog is then
/// centred on its display and no owner is disabled or restored.
/// </summary>
internal static class DialogWindowChrome
{
    /// <summary>
    /// Width and height are in effective pixels, scaled by the owner's DPI (the dialog's own when
    /// there is no owner).
    /// </summary>
    public static void Configure(Window window, nint ownerHwnd, int width, int height)
    {
        var appWindow = window.AppWindow;
        var dpiWindow = ownerHwnd != nint.Zero ? ownerHwnd : WinRT.Interop.WindowNative.GetWindowHandle(window);
        var scale = GetDpiForWindow(dpiWindow) / 96.0;
        var size = new SizeInt32((int)(width * scale), (int)(height * scale));
        appWindow.Resize(size);
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMinimizable = false;
            presenter.IsMaximizable = false;
        }

        RectInt32 area;
        if (ownerHwnd != nint.Zero)
        {
            var owner = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(ownerHwnd));
            area = new RectInt32(owner.Position.X, owner.Position.Y, owner.Size.Width, owner.Size.Height);
        }
        else
        {
            area = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        }

        appWindow.Move(new PointInt32(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2));
    }

    /// <summary>
    /// Makes the dialog modal: the owner takes no input until RestoreOwner.
    /// </summary>
    public static void DisableOwner(nint ownerHwnd)
    {
        if (ownerHwnd != nint.Zero)
        {
            EnableWindow(ownerHwnd, false);
        }
    }

    public static void RestoreOwner(nint ownerHwnd)
    {
        if (ownerHwnd != nint.Zero)
        {
            EnableWindow(ownerHwnd, true);
            SetForegroundWindow(ownerHwnd);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(nint hWnd, bool bEnable);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hWnd);
}
