/*
 * Computes overlay positions from the owner window's native rectangle in physical pixels.
 * TryGetFrame supplies that rectangle, falling back to the monitor work area. Full-cover dialogs
 * are placed in DIPs with PlaceBeforeShow and then set to exact pixels with PlaceAfterShow. Small
 * windows are centred at the owner's top with PlaceTopCenter.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 叠加窗口的定位工具:以 owner 窗口的原生矩形(物理像素)为准,内容按矩形自适应。
/// </summary>
internal static class OverlayPlacement
{
    /// <summary>
    /// owner 窗口的矩形(物理像素,<see cref="Win32.RECT"/>)。
    /// 非最小化且 GetWindowRect 有效时用窗口矩形;否则退到所在显示器的工作区。
    /// </summary>
    public static bool TryGetFrame(Window owner, out Win32.RECT frame)
    {
        frame = default;
        var hwnd = new WindowInteropHelper(owner).Handle;
        if (hwnd == IntPtr.Zero)
            return false;

        // A minimised window's rectangle does not show where it was, so minimised owners or empty
        // rectangles fall back to the nearest monitor's work area.
        if (!Win32.IsIconic(hwnd)
            && Win32.GetWindowRect(hwnd, ref frame)
            && frame.Width > 0 && frame.Height > 0)
            return true;

        var monitor = Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST);
        if (monitor == IntPtr.Zero)
            return false;
        // cbSize must hold the structure size before GetMonitorInfo will fill it.
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        if (!Win32.GetMonitorInfo(monitor, ref info))
            return false;
        frame = info.rcWork;
        return frame.Width > 0 && frame.Height > 0;
    }

    /// <summary>物理像素→DIP 系数(Frame 是物理像素,WPF 几何单位是 DIP;125% 下=0.8)。</summary>
    public static double DeviceToDip(Window w) =>
        PresentationSource.FromVisual(w) is HwndSource src
            && src.CompositionTarget?.TransformFromDevice is { M11: > 0 } tf
            ? tf.M11
            : 1;

    /// <summary>
    /// 显示前定位(首帧就落在正确位置)：Frame(物理 px)→DIP→Left/Top+宽高。
    /// </summary>
    public static void PlaceBeforeShow(Window dialog, Window owner)
    {
        if (!TryGetFrame(owner, out var frame))
            return;

        // The owner's scale is applied to all four values: a 1920x1080 frame at 125% (scale 0.8)
        // becomes 1536x864 DIPs.
        var scale = DeviceToDip(owner);
        dialog.Left = frame.Left * scale;
        dialog.Top = frame.Top * scale;
        dialog.Width = Math.Max(1, frame.Width) * scale;
        dialog.Height = Math.Max(1, frame.Height) * scale;
    }

    /// <summary>
    /// 显示后以物理矩形落地一次,直接用 SetWindowPos,不经 WPF 的 DIP 几何。
    /// </summary>
    public static void PlaceAfterShow(Window dialog, Window owner)
    {
        var hwnd = new WindowInteropHelper(dialog).Handle;
        if (hwnd == IntPtr.Zero || !TryGetFrame(owner, out var frame))
            return;

        // The size comes straight from the frame with no DIP rounding. HWND_TOP raises the dialog,
        // and SWP_NOACTIVATE leaves activation unchanged.
        Win32.SetWindowPos(
            hwnd,
            Win32.HWND_TOP,
            frame.Left,
            frame.Top,
            frame.Width,
            frame.Height,
            Win32.SWP_NOACTIVATE);
    }

    /// <summary>
    /// 把小窗水平居中放在 owner 顶部,距顶 topInsetDip(DIP 换成物理像素),z 序排在 insertAfter 之后;不改尺寸、不激活。
    /// </summary>
    public static void PlaceTopCenter(Window small, Window owner, double topInsetDip, IntPtr insertAfter)
    {
        var hwnd = new WindowInteropHelper(small).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        if (!TryGetFrame(owner, out var frame))
            return;

        Win32.RECT own = default;
        if (!Win32.GetWindowRect(hwnd, ref own) || own.Width <= 0)
            return;

        var scale = DeviceToDip(owner);
        // Integer halving centres the window: a frame Left of 100, a frame Width of 1920 and an
        // own width of 400 give x = 860.
        var x = frame.Left + (frame.Width - own.Width) / 2;
        // Dividing by the device-to-DIP factor turns DIPs into pixels: a 16 DIP inset at 125%
        // (factor 0.8) becomes 20 px.
        var y = frame.Top + (int)Math.Round(topInsetDip / scale);
        // Zero size with SWP_NOSIZE keeps the current size, while insertAfter sets the z-order.
        Win32.SetWindowPos(hwnd, insertAfter, x, y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }
}
