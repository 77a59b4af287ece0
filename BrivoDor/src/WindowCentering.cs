/*
 * Centres windows on the primary monitor's work area in two passes. CenterBeforeShow sets Left and
 * Top in WPF device-independent units before the window appears. CenterOnPrimaryWorkArea later
 * corrects a created window in physical pixels through GetWindowRect, GetMonitorInfo and
 * SetWindowPos. Both skip windows that are not in the normal state and clamp so the top-left
 * corner never leaves the work area.
 */
using System.Windows;
using System.Windows.Interop;
using NordeLix;

namespace BrivoDor;

internal static class WindowCentering
{
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint MONITOR_DEFAULTTOPRIMARY = 1;

    /// <summary>
    /// show 前放置：按 <see cref="SystemParameters.WorkArea"/> 居中，避免"先出现再挪位"。
    /// 宽高未设置时退回实际宽高；仍无法得到尺寸则不动。
    /// </summary>
    public static void CenterBeforeShow(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;

        // Manual is required, or WPF applies its own startup location and overrides the Left and
        // Top set below.
        window.WindowStartupLocation = WindowStartupLocation.Manual;

        Rect area = SystemParameters.WorkArea;
        double w = window.Width, h = window.Height;
        if (double.IsNaN(w) || w <= 0) w = window.ActualWidth;
        if (double.IsNaN(h) || h <= 0) h = window.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Example: a 1920x1040 work area at 0,0 and an 800x600 window give left 560 and top 220. A
        // 2000-wide window gives -40, which is clamped to 0 so the title bar stays reachable.
        double left = area.Left + (area.Width - w) / 2;
        double top = area.Top + (area.Height - h) / 2;
        window.Left = Math.Max(area.Left, left);
        window.Top = Math.Max(area.Top, top);
    }

    /// <summary>
    /// 已 show 窗口的第二道兜底：以物理像素与主屏工作区中心对齐，偏差不超过 1 像素时不动。
    /// </summary>
    public static void CenterOnPrimaryWorkArea(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;

        IntPtr h = new WindowInteropHelper(window).Handle;
        // The handle is zero until the native window exists, so this pass only acts after show.
        if (h == IntPtr.Zero) return;

        var winRc = new Win32.RECT();
        if (!Win32.GetWindowRect(h, ref winRc) || winRc.Width <= 0 || winRc.Height <= 0) return;
        if (!TryGetPrimaryWorkArea(out var work)) return;

        int left = work.Left + (work.Width - winRc.Width) / 2;
        int top = work.Top + (work.Height - winRc.Height) / 2;
        left = Math.Max(work.Left, left);
        top = Math.Max(work.Top, top);

        // A one-pixel tolerance avoids moving a window that is off only by rounding.
        if (Math.Abs(winRc.Left - left) <= 1 && Math.Abs(winRc.Top - top) <= 1) return;

        Win32.SetWindowPos(
            h,
            IntPtr.Zero,
            left,
            top,
            0,
            0,
            SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    private static bool TryGetPrimaryWorkArea(out Win32.RECT work)
    {
        work = default;
        IntPtr hMon = Win32.MonitorFromWindow(IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
        if (hMon == IntPtr.Zero) return false;

        // GetMonitorInfo requires cbSize to hold the structure size before the call.
        var mi = new Win32.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Win32.MONITORINFO>() };
        if (!Win32.GetMonitorInfo(hMon, ref mi)) return false;
        work = mi.rcWork;
        return work.Width > 0 && work.Height > 0;
    }
}
