/*
 * Watches microphone capture against a caller-supplied millisecond clock and turns its state into
 * at most one action per call to Evaluate. OnFrame stamps each frame's arrival time and marks when
 * an all-zero run of samples began. Evaluate checks first for a frame stall and then, only if
 * frames are flowing, for long silence. Each remedy or warning is returned once and then held back
 * until Reset or enabling the mic clears its flag. Time stamps and the frame count use
 * Interlocked, while the bool flags are read and written directly.
 */
using System;
using System.Threading;

namespace BrivoDor.Meeting;

public sealed class MicCaptureHealth
{
    public enum Action { None, SwitchToFallback, RestartCapture, WarnNoFrames, WarnSilent }

    /// <summary>
    /// A stall is measured from the last frame or, before any frame has arrived, from the start of
    /// monitoring.
    /// </summary>
    public const int FrameStallMs = 2500;
    public const int SilentMs = 15_000;

    /// <summary>
    /// In these millisecond fields zero means not set: _lastFrameMs zero means no frame yet, and
    /// _silentSinceMs zero means the capture is not currently in a silent run.
    /// </summary>
    private long _monitorStartMs;
    private long _lastFrameMs;
    private long _frames;
    private long _silentSinceMs;
    private bool _usingFallback;
    private bool _switchTried;
    private bool _noFramesWarned;
    private bool _restartDone;
    private bool _silenceWarned;

    public bool MicEnabled { get; private set; }
    public bool UsingFallback => _usingFallback;
    public long Frames => Interlocked.Read(ref _frames);

    public long LastFrameAgeMs(long nowMs)
    {
        long last = Interlocked.Read(ref _lastFrameMs);
        // Returns -1 when no frame has arrived, and clamps a clock that reads earlier than the
        // last frame to 0.
        return last == 0 ? -1 : Math.Max(0, nowMs - last);
    }

    public void Reset(long nowMs)
    {
        Interlocked.Exchange(ref _monitorStartMs, nowMs);
        Interlocked.Exchange(ref _lastFrameMs, 0);
        Interlocked.Exchange(ref _frames, 0);
        Interlocked.Exchange(ref _silentSinceMs, 0);
        // While already on the fallback, switching stays marked as tried, since there is no
        // further device to switch to.
        _switchTried = _usingFallback;
        _noFramesWarned = false;
        _restartDone = false;
        _silenceWarned = false;
    }

    public void SetMicEnabled(bool enabled, long nowMs)
    {
        MicEnabled = enabled;
        // Disabling only sets the flag, and Evaluate then returns None. Enabling restarts the
        // stall window from nowMs so the time spent muted doesn't count as a stall.
        if (!enabled) return;
        Interlocked.Exchange(ref _monitorStartMs, nowMs);
        Interlocked.Exchange(ref _lastFrameMs, 0);
        Interlocked.Exchange(ref _silentSinceMs, 0);
        _switchTried = _usingFallback;
        _noFramesWarned = false;
        _restartDone = false;
        _silenceWarned = false;
    }

    /// <summary>
    /// Clearing the last-frame time makes the stall clock count from nowMs, so a restart at 10000
    /// isn't reported as stalled before 12500. The warning flags are left as they are.
    /// </summary>
    public void MarkCaptureRestarted(bool usingFallback, long nowMs)
    {
        _usingFallback = usingFallback;
        _switchTried = usingFallback;
        Interlocked.Exchange(ref _monitorStartMs, nowMs);
        Interlocked.Exchange(ref _lastFrameMs, 0);
        Interlocked.Exchange(ref _silentSinceMs, 0);
    }

    public void OnFrame(System.ReadOnlySpan<byte> pcm, long nowMs)
    {
        Interlocked.Exchange(ref _lastFrameMs, nowMs);
        Interlocked.Increment(ref _frames);

        // A frame is silent only if every byte is zero, so an empty span counts as silent.
        bool silent = true;
        for (int i = 0; i < pcm.Length; i++)
        {
            if (pcm[i] != 0) { silent = false; break; }
        }
        if (!silent)
        {
            Interlocked.Exchange(ref _silentSinceMs, 0);
        }
        else if (Interlocked.Read(ref _silentSinceMs) == 0)
        {
            // Only the first silent frame of a run stamps the start, so the silence duration keeps
            // growing across later silent frames.
            Interlocked.Exchange(ref _silentSinceMs, nowMs);
        }
    }

    public Action Evaluate(long nowMs)
    {
        if (!MicEnabled) return Action.None;

        long last = Interlocked.Read(ref _lastFrameMs);
        long start = Interlocked.Read(ref _monitorStartMs);
        // Example: with no frames, start 1000 and now 3600 gives a stall of 2600, which is at
        // least 2500.
        long stall = last == 0 ? nowMs - start : nowMs - last;

        if (stall >= FrameStallMs)
        {
            // Escalates on each call: first a single switch to the fallback device, then a single
            // no-frames warning. Silence isn't checked while frames are stalled.
            if (!_usingFallback && !_switchTried)
            {
                _switchTried = true;
                return Action.SwitchToFallback;
            }
            if (!_noFramesWarned)
            {
                _noFramesWarned = true;
                return Action.WarnNoFrames;
            }
            return Action.None;
        }

        return EvaluateSilence(nowMs);
    }

    private Action EvaluateSilence(long nowMs)
    {
        long since = Interlocked.Read(ref _silentSinceMs);
        if (since == 0 || nowMs - since < SilentMs) return Action.None;

        // On the fallback device there is no restart step, so the method goes straight to the
        // silence warning.
        if (!_usingFallback && !_restartDone)
        {
            _restartDone = true;
            // Clearing these gives the restarted capture a fresh stall window and a fresh silence
            // window, both starting at nowMs.
            Interlocked.Exchange(ref _silentSinceMs, 0);
            Interlocked.Exchange(ref _monitorStartMs, nowMs);
            Interlocked.Exchange(ref _lastFrameMs, 0);
            return Action.RestartCapture;
        }
        if (!_silenceWarned)
        {
            _silenceWarned = true;
            return Action.WarnSilent;
        }
        return Action.None;
    }

    public string Describe(long nowMs)
    {
        long last = Interlocked.Read(ref _lastFrameMs);
        string lastAge = last == 0 ? "never" : $"{nowMs - last}ms";
        return $"frames={Frames} lastFrameAge={lastAge} " +
               $"fallback={(_usingFallback ? "winmm" : "media")} micOn={MicEnabled}";
    }
}
