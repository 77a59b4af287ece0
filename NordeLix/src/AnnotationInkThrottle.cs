/*
 * Paces streaming of an in-progress ink stroke: Begin arms it, ShouldSend tells whether the
 * current point count is worth a batch, MarkSent records the batch actually sent, and End disarms
 * it. ShouldSend changes nothing, so the caller must call MarkSent after each send or the same
 * points keep qualifying.
 */
namespace NordeLix;

/// <summary>
/// Batching for annotation ink streaming. A stroke is sent in batches of the points gathered
/// so far, so a later batch supersedes an earlier one and dropping a batch only delays the
/// shape. The sender therefore coalesces to roughly 8 Hz: a batch goes out only once enough
/// new points have accumulated since the last send and the minimum interval has elapsed.
/// </summary>
public sealed class AnnotationInkThrottle
{
    /// <summary>Minimum spacing between ink batches while a stroke streams.</summary>
    public const long MinIntervalMs = 120;

    /// <summary>Below this many new points since the last send, no batch is sent.</summary>
    public const int MinNewPoints = 8;

    private readonly Func<long> _nowMs;
    private long _lastSentAtMs;
    private int _lastSentPoints;

    /// <summary>True while a stroke is streamable.</summary>
    public bool Active { get; private set; }

    public AnnotationInkThrottle(Func<long>? nowMs = null)
    {
        // The clock can be supplied; the default is the system tick count in milliseconds.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    /// <summary>A stroke started streaming.</summary>
    public void Begin()
    {
        Active = true;
        // Clearing the count means the first batch needs only 8 points and no interval.
        _lastSentAtMs = 0;
        _lastSentPoints = 0;
    }

    /// <summary>The stroke stopped streaming.</summary>
    public void End()
    {
        Active = false;
        // The send time is left as is; Begin clears both.
        _lastSentPoints = 0;
    }

    /// <summary>Whether `pointsSoFar` points are worth batching now: enough new points
    /// accumulated and, after the first batch, a throttle interval elapsed since the last one.</summary>
    public bool ShouldSend(int pointsSoFar)
    {
        if (!Active) return false;
        if (pointsSoFar < 1) return false;
        // A count below the last sent one also fails, since the difference is negative.
        if (pointsSoFar - _lastSentPoints < MinNewPoints) return false;
        // Example: 8 points sent at 1000 ms; 20 points at 1100 ms are refused (100 < 120), while
        // at 1125 ms they pass.
        if (_lastSentPoints > 0 && _nowMs() - _lastSentAtMs < MinIntervalMs) return false;
        return true;
    }

    /// <summary>A batch was sent; record the send time and the point count.</summary>
    public void MarkSent(int pointsSoFar)
    {
        _lastSentAtMs = _nowMs();
        _lastSentPoints = pointsSoFar;
    }

    /// <summary>The point count of the last sent batch (0 before the first one).</summary>
    internal int SentPointsWatermark => _lastSentPoints;
}
