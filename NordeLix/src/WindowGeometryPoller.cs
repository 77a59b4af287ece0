/*
 * Watches one window handle by polling its rectangle every second and reports a change through
 * OnGeometryChanged only after 700 ms without further change. Poll drops implausible rectangles,
 * compares the rest with the last accepted frame and arms a one-shot settle timer, which
 * MaybeSettle turns into a callback. A vanished, minimized or unreadable window is reported once
 * as null. Both timer callbacks share state under _lock, but callbacks run outside it.
 */
namespace NordeLix;

/// 几何轮询兜底:
/// 这里用 1s 周期轮询做兜底补报(定时器/拖动/最大化等没报的情况),
/// 几何变化后防抖 700ms 再上报。
public sealed class WindowGeometryPoller : IDisposable
{
    private readonly IntPtr _hwnd;
    private readonly object _lock = new();
    private readonly System.Threading.Timer _pollTimer;
    private readonly System.Threading.Timer _settleTimer;
    /// <summary>
    /// Latest changed rectangle waiting out the debounce; cleared when delivered, so each change is
    /// reported at most once.
    /// </summary>
    private Win32.RECT? _pending;
    /// <summary>
    /// UTC tick deadline for _pending; MaybeSettle re-checks it, so a firing before the deadline
    /// delivers nothing.
    /// </summary>
    private long _settleDueAt;
    /// <summary>
    /// Set after a null report so an absence is reported only once; cleared by the next valid
    /// frame.
    /// </summary>
    private bool _windowMissingReported;
    private Win32.RECT? _lastFrame;

    /// 几何变化回调 — null 表示窗口不可见/最小化
    public Action<Win32.RECT?>? OnGeometryChanged;

    public WindowGeometryPoller(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _pollTimer = new Timer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // Created disarmed; every new change re-arms it 700 ms ahead, so a window dragged
        // continuously is reported only after it stops.
        _settleTimer = new Timer(_ => MaybeSettle(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    void Poll()
    {
        if (!Win32.IsWindow(_hwnd)) { ReportMissing(); return; }
        if (Win32.IsIconic(_hwnd)) { ReportMissing(); return; }
        var rect = default(Win32.RECT);
        if (!Win32.GetWindowRect(_hwnd, ref rect)) { ReportMissing(); return; }

        // 宽高 < 16(MIN_CAPTURE_DIM) 纯噪声 + 位置 <= -30000 疑似最小化/变换态
        if (rect.Width <= 0 || rect.Height <= 0
            || rect.Left <= -30000 || rect.Top <= -30000
            || rect.Width < 16 || rect.Height < 16)
        {
            NordeLixLog.D($"poller: 窗口几何异常 {rect.ToInt32Rect()},忽略(疑似最小化/变换态)");
            return;
        }

        lock (_lock)
        {
            var wasMissing = _windowMissingReported;
            _windowMissingReported = false;
            // Coordinates are integers, so a tolerance of 0.5 means exact equality; an unchanged
            // frame is skipped unless the window was just reported missing, e.g. restored from
            // minimized at the same place.
            if (_lastFrame is { } last && FrameClose(last, rect, 0.5) && !wasMissing) return;
            _lastFrame = rect;
            _pending = rect;
            _settleDueAt = DateTime.UtcNow.AddMilliseconds(700).Ticks;
            _settleTimer.Change(TimeSpan.FromMilliseconds(700), Timeout.InfiniteTimeSpan);
        }
    }

    void ReportMissing()
    {
        lock (_lock)
        {
            if (_windowMissingReported) return;
            _windowMissingReported = true;
        }
        OnGeometryChanged?.Invoke(null);
    }

    void MaybeSettle()
    {
        Win32.RECT? rect;
        lock (_lock)
        {
            if (_pending is null || DateTime.UtcNow.Ticks < _settleDueAt) return;
            rect = _pending;
            _pending = null;
        }
        OnGeometryChanged?.Invoke(rect);
    }

    static bool FrameClose(Win32.RECT a, Win32.RECT b, double tolerance) =>
        Math.Abs(a.Left - b.Left) < tolerance && Math.Abs(a.Top - b.Top) < tolerance
        && Math.Abs(a.Width - b.Width) < tolerance && Math.Abs(a.Height - b.Height) < tolerance;

    public void Dispose()
    {
        _pollTimer.Dispose();
        _settleTimer.Dispose();
        OnGeometryChanged = null;
    }
}
