/*
 * Spaces out the release of received screen-share frames. OnArrival runs for each incoming frame
 * and, after each time window, folds the average gap into an EWMA interval estimate. DelayToNextMs
 * tells the consumer how long to wait, and MarkScheduled runs when a frame is released to set the
 * next release time. Zero means unset for the interval, window start and next release time, and
 * Reset returns all of them to that state.
 */
namespace NordeLix;

/// <summary>
/// 接收帧节奏算法 —— C# 镜像 Swift 的 ReceiveFramePacer。
/// 投屏流的到达节奏会被传输/渲染链路扰动。本类只负责每帧放行时间:
/// 不生成新帧,避免把绘图动画/视频拖成慢动作。
/// </summary>
public sealed class ReceiveFramePacer
{
    public const double DefaultMaxLeadMs = 150;
    public const double DefaultWindowMs = 1000;
    public const double MaxIntervalMs = 250;
    public const double Ewma = 0.5;

    private readonly double _maxLeadMs;
    private readonly double _windowMs;

    private readonly object _lock = new();
    private double _intervalMs;
    private double _nextReleaseAtMs;
    private double _winStartMs;
    private int _winFrames;

    public long PacedFrames { get; private set; }
    public long Underruns { get; private set; }
    public double EstimatedIntervalMs { get { lock (_lock) return _intervalMs; } }

    private double IntervalMs
    {
        get { lock (_lock) return _intervalMs; }
        set { lock (_lock) _intervalMs = value; }
    }

    public ReceiveFramePacer(double maxLeadMs = DefaultMaxLeadMs, double windowMs = DefaultWindowMs)
    {
        _maxLeadMs = maxLeadMs;
        _windowMs = windowMs;
    }

    public void OnArrival(double nowMs)
    {
        // The first arrival after construction or Reset only opens a window and measures nothing.
        if (_winStartMs == 0)
        {
            _winStartMs = nowMs;
            _winFrames = 0;
        }
        _winFrames++;
        var elapsed = nowMs - _winStartMs;
        if (elapsed >= _windowMs && _winFrames > 0)
        {
            // Example: 30 frames over 1000 ms give 33.3 ms; the 250 ms cap keeps a stall from
            // stretching the estimate.
            var measured = Math.Min(elapsed / _winFrames, MaxIntervalMs);
            var current = IntervalMs;
            // With Ewma 0.5 the result is the midpoint, so a previous 40 ms and a measured 33.3 ms
            // give 36.7 ms.
            IntervalMs = current == 0 ? measured : current * (1 - Ewma) + measured * Ewma;
            _winStartMs = nowMs;
            _winFrames = 0;
        }
    }

    public double DelayToNextMs(double nowMs)
    {
        // Until the first MarkScheduled call, frames are released with no delay.
        if (_nextReleaseAtMs == 0) return 0;
        var d = _nextReleaseAtMs - nowMs;
        return d > 0 ? d : 0;
    }

    public void MarkScheduled(double nowMs, int pending)
    {
        // An underrun is counted when a frame is scheduled after its due time had already passed.
        if (_nextReleaseAtMs != 0 && nowMs > _nextReleaseAtMs) Underruns++;
        var baseTime = _nextReleaseAtMs <= nowMs ? nowMs : _nextReleaseAtMs;
        var effectiveInterval = IntervalMs;
        if (effectiveInterval > 0 && pending > 0)
        {
            // Shrinks the interval so the backlog drains within the lead, e.g. 150 ms over 5
            // pending frames caps a 40 ms interval at 30 ms.
            var maxInterval = _maxLeadMs / pending;
            if (effectiveInterval > maxInterval) effectiveInterval = maxInterval;
        }
        // The next release never lies more than the max lead beyond now, even when the base time
        // is already in the future.
        _nextReleaseAtMs = Math.Min(baseTime + effectiveInterval, nowMs + _maxLeadMs);
        PacedFrames++;
    }

    public void Reset()
    {
        IntervalMs = 0;
        _nextReleaseAtMs = 0;
        _winStartMs = 0;
        _winFrames = 0;
        PacedFrames = 0;
        Underruns = 0;
    }

    /// <summary>
    /// Milliseconds since system start, the clock that every nowMs argument is measured on.
    /// </summary>
    public static double NowMs() => Environment.TickCount64;
}
