/*
 * Screen geometry for placing the share overlays: a window's DIP-to-pixel scale, an element's
 * frame on screen, a share target's frame, and the monitor and work area around a rectangle.
 * All rectangles are physical pixels.
 */
using System.Windows;
using System.Windows.Media;
using NordeLix;

using BrivoDor.Overlay;

namespace BrivoDor;

public static class ShareStageGeometry
{
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>Identity when the visual has no presentation source yet.</summary>
    public static Matrix DeviceScale(Visual? visual) =>
        visual != null && PresentationSource.FromVisual(visual) is { CompositionTarget: { } target }
            ? target.TransformToDevice : Matrix.Identity;

    /// <summary>The element's frame on screen; null before it is shown or while it has no size.</summary>
    public static Int32Rect? StageFrame(Window window, FrameworkElement element)
    {
        if (!window.IsLoaded || !element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0) return null;
        var scale = DeviceScale(window);
        var origin = element.PointToScreen(new Point(0, 0));
        return new Int32Rect((int)Math.Round(origin.X), (int)Math.Round(origin.Y),
            (int)Math.Round(element.ActualWidth * scale.M11), (int)Math.Round(element.ActualHeight * scale.M22));
    }

    /// <summary>A window target's window rectangle, or a display target's monitor bounds.</summary>
    public static bool TryTargetFrame(SharePickerWindow.ShareTarget? target, out Int32Rect frame)
    {
        frame = default;
        if (target == null) return false;
        if (target.WindowId != nint.Zero)
        {
            var rc = new Win32.RECT();
            if (!Win32.GetWindowRect(target.WindowId, ref rc) || rc.Width <= 0 || rc.Height <= 0) return false;
            frame = rc.ToInt32Rect();
            return true;
        }
        foreach (var d in Win32ScreenCapture.ListShareableDisplays())
            if (d.Id == target.DisplayId) { frame = d.Frame; return true; }
        return false;
    }

    /// <summary>The monitor nearest the rectangle and its work area.</summary>
    public static bool TryWorkArea(Int32Rect rect, out StageRect monitor, out StageRect work)
    {
        monitor = work = default;
        var centre = new POINT { X = rect.X + rect.Width / 2, Y = rect.Y + rect.Height / 2 };
        var handle = MonitorFromPoint(centre, MonitorDefaultToNearest);
        var info = new Win32.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Win32.MONITORINFO>() };
        if (handle == nint.Zero || !Win32.GetMonitorInfo(handle, ref info)) return false;
        monitor = ToStage(info.rcMonitor);
        work = ToStage(info.rcWork);
        return true;
    }

    private static StageRect ToStage(Win32.RECT r) => new(r.Left, r.Top, r.Width, r.Height);

    private struct POINT { public int X, Y; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, uint flags);
}
