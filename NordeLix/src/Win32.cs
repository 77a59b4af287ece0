using System.Runtime.InteropServices;
using System.Windows;

namespace NordeLix;

/// <summary>Plain Windows API used by the SDK and the application: window state, geometry,
/// styles, regions, monitors and capture exclusion.</summary>
public static class Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
        public readonly Int32Rect ToInt32Rect() => new(Left, Top, Math.Max(0, Width), Math.Max(0, Height));
        public override readonly string ToString() => $"({Left},{Top} {Width}x{Height})";
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    public const int GWL_STYLE = -16;
    public const int GWL_EXSTYLE = -20;
    public const long WS_EX_TRANSPARENT = 0x00000020L;
    public const long WS_EX_LAYERED = 0x00080000L;
    public const uint LWA_ALPHA = 0x00000002;
    public const long WS_EX_NOACTIVATE = 0x08000000L;
    public const long WS_EX_TOOLWINDOW = 0x00000080L;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;
    public static readonly IntPtr HWND_TOP = IntPtr.Zero;
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    public static readonly IntPtr HWND_NOTOPMOST = new(-2);
    public const uint WDA_NONE = 0x0, WDA_EXCLUDEFROMCAPTURE = 0x11;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const uint MONITORINFOF_PRIMARY = 1;
    public const int ASFW_ANY = -1;
    const int DWMWA_CLOAKED = 14;

    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool GetWindowRect(IntPtr hWnd, ref RECT rect);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hWnd, ref RECT rect);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);
    [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);
    [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);
    [DllImport("gdi32.dll")] public static extern int CombineRgn(IntPtr dest, IntPtr src1, IntPtr src2, int mode);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
    [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint colorKey, byte alpha, uint flags);
    [DllImport("user32.dll")] public static extern int SetWindowRgn(IntPtr hWnd, IntPtr rgn, bool redraw);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateWindowExW")]
    public static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] public static extern bool DestroyWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmdShow);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hWnd, int attribute, out int value, int size);

    public static long GetWindowLong(IntPtr hWnd, int index) => GetWindowLongPtr(hWnd, index).ToInt64();

    public static long SetWindowLong(IntPtr hWnd, int index, long value) =>
        SetWindowLongPtr(hWnd, index, new IntPtr(value)).ToInt64();

    /// <summary>True when DWM hides the window (another virtual desktop, a suspended app).</summary>
    public static bool IsWindowCloaked(IntPtr hWnd) =>
        DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0;

    /// <summary>Keeps the window out of screen captures (Windows 10 2004 and later).</summary>
    public static bool TryExcludeFromCapture(IntPtr hWnd) =>
        hWnd != IntPtr.Zero && SetWindowDisplayAffinity(hWnd, WDA_EXCLUDEFROMCAPTURE);

    /// <summary>
    /// Lets clicks pass through the window without it taking focus. WS_EX_TRANSPARENT passes clicks
    /// on only for a layered window, so the window is also made layered and kept fully opaque; the
    /// existing extended styles stay, and SWP_FRAMECHANGED applies the change without moving,
    /// resizing or activating the window.
    /// </summary>
    public static void MakeClickThrough(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero) return;
        SetWindowLong(hWnd, GWL_EXSTYLE, GetWindowLong(hWnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE);
        SetLayeredWindowAttributes(hWnd, 0, 255, LWA_ALPHA);
        SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    /// <summary>Client width of a video host window in pixels, 0 when it has none.</summary>
    public static int VideoHostWidth(IntPtr hWnd)
    {
        var rc = default(RECT);
        return hWnd != IntPtr.Zero && GetClientRect(hWnd, ref rc) ? rc.Width : 0;
    }

    /// <summary>A host a renderer can draw into: a live, visible window with a width.</summary>
    public static bool IsRenderableVideoHost(IntPtr hWnd) =>
        hWnd != IntPtr.Zero && IsWindow(hWnd) && IsWindowVisible(hWnd) && VideoHostWidth(hWnd) > 0;

    /// <summary>
    /// Captures one display (by its index in <see cref="Win32ScreenCapture.ListShareableDisplays"/>)
    /// and keeps the newest frame, so a caller can poll frames synchronously.
    /// </summary>
    public sealed class ScreenWgc : IDisposable
    {
        readonly Win32ScreenCapture _capture = new();
        readonly object _lock = new();
        readonly SemaphoreSlim _arrived = new(0, 1);
        byte[]? _bgra;
        int _width, _height, _stride;

        public Int32Rect DisplayFrame { get; private init; }

        public static ScreenWgc Start(int displayIndex)
        {
            var displays = Win32ScreenCapture.ListShareableDisplays();
            if (displayIndex < 0 || displayIndex >= displays.Count)
                throw new ArgumentOutOfRangeException(nameof(displayIndex), "没有该显示器");
            var display = displays[displayIndex];
            var session = new ScreenWgc { DisplayFrame = display.Frame };
            try
            {
                var (device, probe) = Win32ScreenCapture.CreateDevice();
                var item = session._capture.InvokeOnCaptureThread(() => Win32ScreenCapture.CreateItemForMonitor(display.Id));
                session._capture.ShouldCapture = () => true;
                session._capture.OnFrame = session.Store;
                session._capture.Start(item, device, probe, includeCursor: false);
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        void Store(byte[] bgra, int width, int height, int stride)
        {
            lock (_lock) { _bgra = bgra; _width = width; _height = height; _stride = stride; }
            if (_arrived.CurrentCount == 0) try { _arrived.Release(); } catch (SemaphoreFullException) { }
        }

        /// <summary>Waits up to <paramref name="timeoutMs"/> for a frame newer than the last one taken.</summary>
        public bool TryGetFrame(int timeoutMs, out int width, out int height, out int stride, out byte[] bgra)
        {
            _arrived.Wait(timeoutMs);
            lock (_lock)
            {
                bgra = _bgra ?? [];
                width = _width; height = _height; stride = _stride;
                _bgra = null;
            }
            return bgra.Length > 0;
        }

        public void Dispose()
        {
            _capture.Dispose();
            _arrived.Dispose();
        }
    }
}
