/*
 * Decides, for a screen-mirror capture loop, when to copy a display frame and when to encode it,
 * steering a target rate between a floor and a ceiling. Sample reduces each captured frame to a
 * 40×24 grid of block means, compares it with the previous grid, smooths the result and hands off
 * to UpdateTarget, which retunes the target and checks the backlog set through
 * NoteTransportBacklog. ShouldEncode reads the raw ratio left by the latest Sample, so for one
 * frame Sample should run before ShouldEncode. When enabled, the gate reads and writes its shared
 * state under one lock; only the backlog is exchanged atomically. ReportIfDue turns emitted-frame
 * counts into a per-second snapshot.
 */
using System.Threading;

namespace NordeLix;

/// <summary>
/// Adaptive frame rate for the screen-mirror loop. Screen content is bursty: long spans of
/// pixel-identical output (idle desktop, a static document) interleaved with real activity (a
/// window drag, scrolling). This gate decides whether a captured frame is worth encoding at all:
/// <list type="bullet">
/// <item>Every captured frame is first folded into a 40×24 grid of block means, and a
/// motion-energy EWMA tracks how much of the picture is actually moving.</item>
/// <item>While activity is high the target rises to the ceiling; once the screen has been
/// quiet for a hold time it steps down toward the floor, and drops straight to the floor
/// when it is idle.</item>
/// <item>Frames with no change never reset the active clock, so they never keep the rate up.</item>
/// <item>Transport backlog is the congestion guardrail: a big backlog holds the target at the
/// floor so adaptive FPS can only ever reduce load, never intensify it.</item>
/// </list>
/// Disabled (ceiling not above the floor) the gate is a pure passthrough:
/// <see cref="ShouldEncode"/> always returns true and no grid work happens.</summary>
public sealed class AdaptiveFrameRate
{
    private const int GridWidth = 40;
    private const int GridHeight = 24;
    private const int MaxStepsPerAxis = 8;
    /// <summary>
    /// Smoothing time constant: a sample arriving dt milliseconds after the previous one moves the
    /// averages by dt/700 of the gap, capped at a full step.
    /// </summary>
    private const double EnergyTauMs = 700;
    /// <summary>A grid cell counts as changed once its mean moves at least this far.</summary>
    private const int BlockChangedDelta = 2;
    /// <summary>Active-block ratio at or above which the picture counts as "moving" right now.</summary>
    private const double ActiveBlockRatio = 0.06;
    /// <summary>Active-block ratio at or below which the picture counts as "quiet" and the target
    /// steps down after the quiet hold.</summary>
    private const double QuietBlockRatio = 0.02;
    /// <summary>Active-block ratio at or below which the picture counts as truly idle: after the
    /// idle hold the rate drops straight to the floor instead of stepping down.</summary>
    private const double IdleBlockRatio = 0.005;
    /// <summary>
    /// Time since the last moving frame before an idle picture drops the target straight to the
    /// floor.
    /// </summary>
    private const long IdleHoldMs = 700;
    /// <summary>
    /// Time since the last moving frame before a quiet picture starts stepping the target down.
    /// </summary>
    private const long QuietHoldMs = 1200;
    /// <summary>
    /// Retunes happen at most once per 220 ms, and upward moves go 4 fps at a time, so climbing
    /// from 10 to 60 fps takes 13 retunes, roughly 2.9 s.
    /// </summary>
    private const long StepMs = 220;
    private const int StepFps = 4;
    /// <summary>
    /// A backlog reading of 1,000,000 bytes or more arms the congestion hold, which lasts 2500 ms
    /// after the last such reading.
    /// </summary>
    private const long CongestionBytes = 1_000_000;
    private const long CongestionHoldMs = 2500;
    private const long LogIntervalMs = 1500;
    private const long ReportIntervalMs = 1000;

    private readonly object _lock = new();
    private readonly int _loFps;
    private readonly int _hiFps;

    /// <summary>
    /// Block means of the previous sampled frame, the baseline the next Sample compares against;
    /// Sample replaces it with a new array rather than editing it.
    /// </summary>
    private byte[] _grid = new byte[GridWidth * GridHeight];
    private bool _hasGrid;
    private long _lastGridAtMs;
    private long _lastRetuneAtMs;
    /// <summary>
    /// Time of the last frame at or above the active ratio; the idle and quiet holds are measured
    /// from here.
    /// </summary>
    private long _lastActiveAtMs;
    private long _lastEmitAtMs;
    /// <summary>
    /// Separate cadence clock for moving frames, so they are paced at the ceiling (the floor while
    /// congested) rather than at TargetFps.
    /// </summary>
    private long _lastContentEmitAtMs;
    /// <summary>
    /// Zero means no copy yet, which lets the first ShouldCapture through.
    /// </summary>
    private long _lastCopyAtMs;
    /// <summary>
    /// Set when a moving frame misses its slot; it lets the next ShouldCapture and the next
    /// ShouldEncode through regardless of spacing.
    /// </summary>
    private bool _pendingChange;
    private long _lastCongestionAtMs;
    private long _lastLogAtMs;

    /// <summary>
    /// _windowStartMs and _windowEmitted measure emitted frames per report window; _windowFrames
    /// and _windowActive count sampled frames between retunes and only feed the log.
    /// </summary>
    private long _windowStartMs;
    private int _windowFrames;
    private int _windowActive;
    private int _windowEmitted;
    private long _congestionUntilMs;
    /// <summary>
    /// Written by NoteTransportBacklog without the lock, so it is only touched through Interlocked.
    /// </summary>
    private long _transportBacklogBytes;

    /// <summary>Frame-rate floor.</summary>
    public int MinFps => _loFps;
    /// <summary>Frame-rate ceiling.</summary>
    public int MaxFps => _hiFps;
    /// <summary>Adaption only runs when the ceiling is actually adjustable above the floor;
    /// otherwise the gate is a pure passthrough.</summary>
    public bool Enabled => _hiFps > _loFps;
    /// <summary>The FPS the gate is currently steering toward.</summary>
    public int TargetFps { get; private set; }
    /// <summary>Smoothed motion energy (mean per-block delta, 0–255).</summary>
    public double Energy { get; private set; }
    /// <summary>Smoothed changed-block ratio (0–1).</summary>
    public double BlockRatio { get; private set; }
    /// <summary>Transport backlog is over the congestion line; adaption is held at the floor
    /// until it drains.</summary>
    public bool CongestionHeld { get; private set; }
    /// <summary>Encoded frames per second actually emitted (windowed EWMA).</summary>
    public double AchievedFps { get; private set; }
    /// <summary>Whether the most recent captured frame passed the gate (true when disabled).</summary>
    public bool LastFrameCaptured { get; private set; }
    /// <summary>Most recent raw active-block ratio, 0–1. Unlike <see cref="BlockRatio"/> this is
    /// unsmoothed and so rises on the very frame a change happens.</summary>
    public double LastRawBlockRatio { get; private set; }
    /// <summary>Whether the most recent sample differed from the previous grid at all, even if
    /// below the active-block threshold.</summary>
    public bool LastFrameChanged { get; private set; }
    /// <summary>A captured change is latched behind the content cadence and must still be
    /// delivered once a slot opens.</summary>
    public bool HasPendingChange { get; private set; }

    /// <summary>Diagnostic: captured content frames that had to wait behind the content cadence
    /// (latched as pending). Reset only by <see cref="Reset"/>.</summary>
    public long RejectedChangeFrames { get; private set; }
    /// <summary>Diagnostic: frames delivered over budget because a latched change was still
    /// pending. Reset only by <see cref="Reset"/>.</summary>
    public long ForcedDeliveries { get; private set; }
    /// <summary>Diagnostic: capture-copy attempts skipped because the adaptive FPS budget says
    /// the previous frame is still current. Reset only by <see cref="Reset"/>.</summary>
    public long CopyCapRejects { get; private set; }

    /// <summary>Transport congestion edge callback (true on entering congestion).</summary>
    public Action<bool>? OnCongestion { get; set; }
    /// <summary>Per-second diagnostic report for the app log.</summary>
    public Action<AdaptiveFpsSnapshot>? OnReport { get; set; }

    /// <summary>
    /// The floor is raised to at least 1 and the ceiling to at least the floor: (0, 0) becomes
    /// 1..1, which leaves the gate disabled, while (15, 60) enables it. The target starts at the
    /// floor.
    /// </summary>
    public AdaptiveFrameRate(int minFps, int maxFps)
    {
        _loFps = Math.Max(1, minFps);
        _hiFps = Math.Max(_loFps, maxFps);
        TargetFps = _loFps;
    }

    /// <summary>Clears the grid, the frame-rate state, and all diagnostic counters — for a new
    /// session where nothing carries over. Recomputes nothing.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            // A fresh grid with _hasGrid false makes the next Sample a baseline-only frame again.
            _grid = new byte[GridWidth * GridHeight];
            _hasGrid = false;
            _lastGridAtMs = 0;
            _lastRetuneAtMs = 0;
            _lastActiveAtMs = 0;
            _lastEmitAtMs = 0;
            _lastContentEmitAtMs = 0;
            _lastCopyAtMs = 0;
            _pendingChange = false;
            _lastCongestionAtMs = 0;
            _lastLogAtMs = 0;
            _windowStartMs = 0;
            _windowFrames = 0;
            _windowActive = 0;
            _windowEmitted = 0;
            _congestionUntilMs = 0;
            _transportBacklogBytes = 0;
            Energy = 0;
            BlockRatio = 0;
            AchievedFps = 0;
            CongestionHeld = false;
            TargetFps = _loFps;
            LastFrameCaptured = false;
            LastRawBlockRatio = 0;
            LastFrameChanged = false;
            HasPendingChange = false;
            RejectedChangeFrames = 0;
            ForcedDeliveries = 0;
            CopyCapRejects = 0;
        }
    }

    /// <summary>Whether the capture loop may copy the current display surface now. Copies are
    /// capped at the ceiling rate (the floor while congested) unless a change is pending.</summary>
    public bool ShouldCapture()
    {
        // Enabled depends only on readonly fields, so the disabled shortcut needs no lock.
        if (!Enabled)
        {
            return true;
        }

        lock (_lock)
        {
            var nowMs = Environment.TickCount64;
            // Copy spacing from the ceiling, or from the floor while congested; integer division
            // truncates, so 60 fps gives 16 ms and 15 fps gives 66 ms.
            var intervalMs = Math.Max(1, 1000 / Math.Max(1, CongestionHeld ? _loFps : _hiFps));
            // A pending change bypasses the spacing so the latched content can be copied again and
            // delivered.
            if (_pendingChange || _lastCopyAtMs == 0 || nowMs - _lastCopyAtMs >= intervalMs)
            {
                _lastCopyAtMs = nowMs;
                return true;
            }

            CopyCapRejects++;
            return false;
        }
    }

    /// <summary>Whether this captured frame should be encoded. Disabled = always true.</summary>
    public bool ShouldEncode()
    {
        if (!Enabled)
        {
            LastFrameCaptured = true;
            return true;
        }

        lock (_lock)
        {
            return ShouldEncodeLocked();
        }
    }

    /// <summary>
    /// Caller must hold _lock.
    /// </summary>
    private bool ShouldEncodeLocked()
    {
        var nowMs = Environment.TickCount64;
        // Example: TargetFps 30 gives a 33 ms interval for static frames.
        var intervalMs = Math.Max(1, 1000 / Math.Max(1, TargetFps));
        var contentIntervalMs = Math.Max(1, 1000 / Math.Max(1, CongestionHeld ? _loFps : _hiFps));
        // Uses the unsmoothed ratio from the most recent Sample, so a moving frame is recognized
        // on the very frame it appears instead of after BlockRatio catches up.
        var contentFrame = LastRawBlockRatio >= ActiveBlockRatio;
        var first = _lastEmitAtMs == 0;
        bool ok;
        if (contentFrame)
        {
            // Moving frames are paced by the content interval alone, independent of TargetFps; a
            // zero clock means the first moving frame always passes.
            ok = nowMs - _lastContentEmitAtMs >= contentIntervalMs;
        }
        else
        {
            // Static frames need the target interval; the first frame ever always passes.
            ok = first || ((nowMs - _lastEmitAtMs) >= intervalMs);
        }

        // A latched change is pending: deliver it even when over budget.
        if (!ok && _pendingChange)
        {
            ok = true;
            ForcedDeliveries++;
        }

        if (ok)
        {
            _pendingChange = false;
            HasPendingChange = false;
            // Advances the cadence by one interval, capped at now, so small jitter does not
            // accumulate drift: last 1000, now 1040, interval 33 gives 1033.
            _lastEmitAtMs = first ? nowMs : Math.Min(_lastEmitAtMs + intervalMs, nowMs);
            if (contentFrame)
            {
                _lastContentEmitAtMs = _lastContentEmitAtMs == 0
                    ? nowMs
                    : Math.Min(_lastContentEmitAtMs + contentIntervalMs, nowMs);
            }
            // If the emitter fell far behind, e.g. last 1000 and now 1100 giving 1033 and a 67 ms
            // gap, it resyncs to now and restarts the achieved-rate window, so later frames are
            // not let through back to back to catch up.
            if (nowMs - _lastEmitAtMs > intervalMs)
            {
                _lastEmitAtMs = nowMs;
                _windowStartMs = nowMs;
                _windowEmitted = 0;
            }
            _windowEmitted++;
        }
        else
        {
            // Latch the change so it is delivered as soon as the next content slot opens.
            if (contentFrame)
            {
                // Only moving frames latch; a rejected static frame is simply dropped.
                _pendingChange = true;
                HasPendingChange = true;
                RejectedChangeFrames++;
            }
        }

        LastFrameCaptured = ok;
        return ok;
    }

    /// <summary>Folds a captured frame's BGRA pixels into the 40×24 grid and updates the smoothed
    /// motion-energy and active-block estimates. Block means use about 8×8 strided samples of the
    /// first byte of each pixel over each grid cell. No-op while disabled.</summary>
    public void Sample(byte[] bgra, int width, int height, int stride)
    {
        // Nonpositive dimensions leave all state untouched.
        if (!Enabled || width <= 0 || height <= 0 || stride <= 0)
        {
            return;
        }

        lock (_lock)
        {
            var nowMs = Environment.TickCount64;
            var grid = new byte[GridWidth * GridHeight];
            for (var i = 0; i < GridHeight; i++)
            {
                // Cell bounds split the frame proportionally; the Max keeps each cell at least one
                // pixel tall even when the frame has fewer than 24 rows.
                var y0 = i * height / GridHeight;
                var y1 = Math.Max(y0 + 1, (i + 1) * height / GridHeight);
                for (var j = 0; j < GridWidth; j++)
                {
                    var x0 = j * width / GridWidth;
                    var x1 = Math.Max(x0 + 1, (j + 1) * width / GridWidth);
                    var sum = 0;
                    var count = 0;
                    var rows = Math.Max(1, Math.Min(y1, height) - y0);
                    var cols = Math.Max(1, Math.Min(x1, width) - x0);
                    // About 8 samples per axis: a 1920×1080 frame has 48×45 cells, giving steps of
                    // 6 and 5, so 8 columns by 9 rows, 72 samples per cell.
                    var yStep = Math.Max(1, rows / MaxStepsPerAxis);
                    var xStep = Math.Max(1, cols / MaxStepsPerAxis);
                    for (var y = y0; y < Math.Min(y1, height); y += yStep)
                    {
                        var row = y * stride;
                        for (var x = x0; x < Math.Min(x1, width); x += xStep)
                        {
                            // Offset of the pixel's first byte at 4 bytes per pixel; a sample past
                            // the buffer end still counts but adds nothing, lowering the mean
                            // instead of throwing.
                            var o = row + x * 4;
                            if (o < bgra.Length)
                            {
                                sum += bgra[o];
                            }
                            count++;
                        }
                    }
                    grid[i * GridWidth + j] = (byte)(count == 0 ? 0 : (sum / count) & 0xFF);
                }
            }

            double meanDelta = 0;
            double activeRatio = 0;
            if (_hasGrid)
            {
                long deltaSum = 0;
                var activeBlocks = 0;
                for (var k = 0; k < grid.Length; k++)
                {
                    // Per-cell absolute change, 0–255; a cell is active at 2 or more.
                    var delta = Math.Abs(grid[k] - _grid[k]);
                    deltaSum += delta;
                    if (delta >= BlockChangedDelta)
                    {
                        activeBlocks++;
                    }
                }
                // Example: 58 of the 960 cells active gives about 0.060, just at the moving
                // threshold, while 57 gives about 0.059 and does not count.
                meanDelta = (double)deltaSum / grid.Length;
                activeRatio = (double)activeBlocks / grid.Length;
            }

            _grid = grid;
            // The first sample only stores a baseline: no smoothing or retune, and the active
            // clock starts now so the holds do not fire at once.
            if (!_hasGrid)
            {
                _hasGrid = true;
                _lastGridAtMs = nowMs;
                _windowStartMs = nowMs;
                _lastActiveAtMs = nowMs;
                LastRawBlockRatio = 0;
                LastFrameChanged = false;
                return;
            }

            LastRawBlockRatio = activeRatio;
            LastFrameChanged = meanDelta > 0;

            // Frames without change carry no energy and never reset the active clock:
            // identical re-captures of a static screen must not keep it "busy".
            var dtMs = Math.Clamp(nowMs - _lastGridAtMs, 1, ReportIntervalMs);
            // The gap is clamped to 1–1000 ms and the weight to 0.02–1: 16 ms gives about 0.023, 5
            // ms gets the 0.02 minimum, and a gap of 700 ms or more replaces both averages
            // outright.
            var alpha = Math.Clamp(dtMs / EnergyTauMs, QuietBlockRatio, 1.0);
            Energy += (meanDelta - Energy) * alpha;
            BlockRatio += (activeRatio - BlockRatio) * alpha;
            _lastGridAtMs = nowMs;

            _windowFrames++;
            if (activeRatio >= ActiveBlockRatio)
            {
                _windowActive++;
                _lastActiveAtMs = nowMs;
            }

            // The target is retuned only from here, so congestion and CongestionHeld change only
            // when frames are sampled.
            UpdateTarget(nowMs);
            ReportIfDue(nowMs);
        }
    }

    /// <summary>Transport congestion signal (bytes queued). A big backlog holds the target at the
    /// floor until it drains — adaptive FPS must only ever reduce load, never intensify it.</summary>
    public void NoteTransportBacklog(long bytes)
    {
        // An atomic store lets the transport side report without taking the gate's lock; the value
        // takes effect at the next UpdateTarget.
        Interlocked.Exchange(ref _transportBacklogBytes, bytes);
    }

    private void UpdateTarget(long now)
    {
        var backlog = Interlocked.Read(ref _transportBacklogBytes);
        // Each reading over the line pushes the hold 2.5 s forward; its log line is rate-limited
        // on its own clock.
        if (backlog >= CongestionBytes)
        {
            _congestionUntilMs = now + CongestionHoldMs;
            if (now - _lastCongestionAtMs > LogIntervalMs)
            {
                _lastCongestionAtMs = now;
                NordeLixLog.D($"adpfps: 传输积压 {backlog / 1024}KB → 压制帧率至下限 {_loFps}");
            }
        }

        var congested = now < _congestionUntilMs;
        // OnCongestion fires only on edges, and runs inside the lock.
        if (congested != CongestionHeld)
        {
            CongestionHeld = congested;
            OnCongestion?.Invoke(congested);
        }

        // Congestion tracking above runs on every sample; only the target retune is rate-limited.
        if (now - _lastRetuneAtMs < StepMs)
        {
            return;
        }
        var limit = congested ? _loFps : _hiFps;
        int desired;
        if (congested)
        {
            desired = _loFps;
        }
        else if (BlockRatio >= ActiveBlockRatio)
        {
            desired = _hiFps;
        }
        else if (BlockRatio <= IdleBlockRatio && now - _lastActiveAtMs >= IdleHoldMs)
        {
            desired = _loFps;
        }
        else if (BlockRatio <= QuietBlockRatio && now - _lastActiveAtMs >= QuietHoldMs)
        {
            desired = TargetFps - StepFps;
        }
        else
        {
            desired = TargetFps;
        }
        // Keeps the result between the floor and the limit, so a quiet step cannot go below the
        // floor and congestion caps it at the floor.
        desired = Math.Clamp(desired, _loFps, limit);
        if (desired != TargetFps)
        {
            // Rises by at most 4 per retune but falls straight to the chosen value: target 20 with
            // desired 60 gives 24, with desired 16 gives 16.
            TargetFps = desired > TargetFps ? Math.Min(TargetFps + StepFps, desired) : desired;
            // Only an actual change restarts the 220 ms gate; when nothing moves, the next sample
            // is evaluated again.
            _lastRetuneAtMs = now;
            if (now - _lastLogAtMs >= LogIntervalMs)
            {
                _lastLogAtMs = now;
                NordeLixLog.D($"adpfps: target={TargetFps} blockRatio={BlockRatio:F3} energy={Energy:F1} active={_windowActive}/{_windowFrames} congestion={(congested ? "yes" : "no")}");
            }
        }

        // Cleared on every pass beyond the gate, changed or not, so the logged active/frames
        // covers only the stretch since the previous pass.
        _windowFrames = 0;
        _windowActive = 0;
    }

    private void ReportIfDue(long now)
    {
        // A zero start means no window yet; this call only opens one.
        if (_windowStartMs == 0)
        {
            _windowStartMs = now;
            return;
        }
        var elapsed = now - _windowStartMs;
        if (elapsed < ReportIntervalMs)
        {
            return;
        }

        // Example: 27 frames over 1080 ms gives 25 fps, and blending with a previous 30 gives
        // 27.5. A stored zero counts as no history, so that window's figure is taken as is.
        var instant = _windowEmitted * 1000.0 / elapsed;
        AchievedFps = AchievedFps == 0 ? instant : AchievedFps * 0.5 + instant * 0.5;
        _windowEmitted = 0;
        _windowStartMs = now;

        if (now - _lastLogAtMs >= LogIntervalMs)
        {
            _lastLogAtMs = now;
            NordeLixLog.D($"adpfps: target={TargetFps} achieved={AchievedFps:F1} energy={Energy:F1} congestion={(CongestionHeld ? "yes" : "no")} rejected={RejectedChangeFrames} forced={ForcedDeliveries} pending={(HasPendingChange ? "yes" : "no")} copyCap={CopyCapRejects}");
        }
        // Sent once per window, after the rate-limited log, still inside the lock.
        OnReport?.Invoke(new AdaptiveFpsSnapshot(TargetFps, AchievedFps, Energy, CongestionHeld));
    }
}
