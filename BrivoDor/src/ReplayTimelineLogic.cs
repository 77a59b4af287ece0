/*
 * Places recorded call segments on a day timeline and keeps players on it, working on mutable
 * SegRuntime records. SegmentStart and ApplyDuration write StartMs and the alignment flags, which
 * EffectiveStart, PickSegment and MediaStartMs then read, so placement only becomes wall-clock
 * once ApplyDuration has run with a known media duration. PickSegment stops at the first usable
 * segment that starts after the instant, so the list is taken in start order. ReplayClock derives
 * a position from an anchor plus elapsed wall time scaled by rate, and RailsGeometry turns offsets
 * into fractions and per-track spans through MediaStartMs.
 */
using System;
using System.Collections.Generic;

namespace BrivoDor;

/// <summary>
/// Pure time math behind the replay surfaces, free of UI, HTTP, file and surface code so
/// the gap pick, wall-clock conversion, clock rules and per-rail geometry are
/// unit-testable. The caller supplies the clock's position and the resolved recStart;
/// this file just evaluates. The thresholds are 300 ms nudge and 1200 ms seek.
/// </summary>
public static class ReplayTimelineLogic {
    /// <summary>Absolute ms → ms offset from zeroAtMs; null stays null.</summary>
    public static long? RelMs(long? absMs, long zeroAtMs) => absMs == null ? null : absMs.Value - zeroAtMs;

    /// <summary>mm:ss, or h:mm:ss past an hour.</summary>
    public static string FmtClock(long ms) {
        static string P(long n) => n.ToString("00");
        // Negative input shows as zero and division truncates: 3_725_000 ms gives s 3725, h 1, m
        // 2, sec 5 and "1:02:05", while 65_000 gives "01:05".
        long s = (ms < 0 ? 0 : ms) / 1000, h = s / 3600, m = s % 3600 / 60, sec = s % 60;
        return h > 0 ? $"{h}:{P(m)}:{P(sec)}" : $"{P(m)}:{P(sec)}";
    }

    /// <summary>The segment's stored start, or its presence offset (then stored as its start) when it has none yet.</summary>
    public static long? SegmentStart(SegRuntime rt) {
        if (rt.StartMs != null) return rt.StartMs.Value;
        var off = rt.OffsetMs;
        if (off == null) return null;
        // Reading has a side effect: the offset is cached as StartMs, so later calls return it
        // even if OffsetMs changes.
        rt.StartMs = off;
        return off.Value;
    }

    /// <summary>The segment's start for timeline placement: wall-clock for a sample-aligned segment, otherwise the presence offset.</summary>
    public static long? EffectiveStart(SegRuntime rt) =>
        rt.HeadAligned && rt.StartMs != null ? rt.StartMs.Value : rt.OffsetMs;

    /// <summary>
    /// The segment's media duration is now known. An exact wall-clock start anchors the
    /// segment to its true recStart. A missing one keeps the presence offset as start,
    /// unless the recording's known end lies more than 10 s after the offset plus the
    /// media: then the start is taken back from that end by the media duration.
    /// </summary>
    public static void ApplyDuration(SegRuntime rt, long mediaMs) {
        rt.MediaMs = mediaMs;
        var off = rt.OffsetMs;
        if (off == null) return;
        // An exact recording start beats any end-based guess and clears TailAligned.
        if (rt.AnchorRecStartMs is long exact) {
            rt.StartMs = exact;
            rt.HeadAligned = true;
            rt.TailAligned = false;
            return;
        }
        rt.HeadAligned = false;
        // Example: offset 0, media 60_000, end 100_000 leaves 40_000 unexplained, which is over 10
        // s, so start becomes 40_000 and the segment is tail-aligned.
        if (rt.EndMs is long end && mediaMs > 0 && end - off.Value - mediaMs > ReplayConst.TailAlignTolMs) {
            rt.StartMs = end - mediaMs;
            rt.TailAligned = true;
        } else {
            rt.StartMs = off;
            rt.TailAligned = false;
        }
    }

    /// <summary>The variant the replay timeline is currently indexed on: the pinned kind if the segment has one playable, else its primary, else any playable one.</summary>
    public static ReplayVariant? MainVariant(SegRuntime rt) {
        var playable = rt.Seg.Variants.FindAll(v => v.Playable);
        if (playable.Count == 0) return null;
        var want = rt.PickedKind ?? rt.Seg.Primary;
        // Falls back to the first playable variant in list order when the wanted kind has none
        // playable.
        return playable.Find(v => v.Kind == want) ?? playable[0];
    }

    /// <summary>The audio rail whose playhead a video variant rides with: the same segment's audio row, never the screen share's.</summary>
    public static ReplayVariant? CompanionAudio(SegRuntime rt, ReplayVariant? main) =>
        main != null && main.Kind == "video" && rt.Participant != "screen"
            ? rt.Seg.Variants.Find(v => v.Kind == "audio" && v.Playable)
            : null;

    /// <summary>The instant the media origin maps to on the whole day: the track's recStart relative to the day when the segment's source is presence or recStart and the track has one, else the segment's start.</summary>
    public static long? MediaStartMs(SegRuntime rt, ReplayVariant? track) {
        var a = track?.RecStartMs;
        // RelMs of a non-null value always yields one, so the pattern only unwraps it.
        return rt.Source is "presence" or "recStart" && a != null && RelMs(a, rt.ZeroAtMs) is long rel
            ? rel
            : SegmentStart(rt);
    }

    /// <summary>
    /// The segment the day's surface shows for this instant: the one whose interval holds
    /// it. A failed segment yields the gap exactly as a missing one would. When none holds
    /// it, Next is the first segment that starts after it and Previous is the last segment
    /// that started before it.
    /// </summary>
    public static SegmentPick PickSegment(List<SegRuntime> segments, long tMs) {
        SegRuntime? prev = null;
        int prevIdx = -1;
        for (int i = 0; i < segments.Count; i++) {
            var s = segments[i];
            // Failed or unplaced segments are skipped entirely and become neither Previous nor
            // Next.
            if (s.Failed || EffectiveStart(s) is not long start) continue;
            if (tMs < start)
                return new SegmentPick { Segment = null, Index = -1, Next = s, Previous = prev };
            prev = s;
            prevIdx = i;
            long? end = null;
            // A head-aligned segment ends at its wall start plus media length, others at a stored
            // end after their start; with neither, the segment is open-ended and holds every later
            // instant.
            if (s.HeadAligned && s.StartMs is long wStart && s.MediaMs > 0) end = wStart + s.MediaMs;
            else if (s.EndMs is long eMs && eMs > start) end = eMs;
            // A later-starting segment cuts a head-aligned segment short: start 0, media 60_000
            // and a next start of 45_000 give an end of 45_000.
            if (s.HeadAligned)
                for (int j = i + 1; j < segments.Count; j++) {
                    var n = segments[j];
                    if (n.Failed || EffectiveStart(n) is not long nStart || nStart <= start) continue;
                    if (end != null && nStart >= end) break;
                    end = nStart;
                    break;
                }
            // Past the end the loop moves on, with this segment kept as Previous.
            if (end == null || tMs < end) return new SegmentPick { Segment = s, Index = i, Previous = prev };
        }
        return new SegmentPick { Segment = null, Index = -1, Previous = prevIdx >= 0 ? prev : null };
    }

    /// <summary>What one player's clock needs while it plays: leave it, nudge its speed (a positive delta = ahead of its rail slows it), or seek it back onto the timeline.</summary>
    public static SyncAction SyncActionFor(bool seeking, long wantMs, long actualMs, long durationMs, float rate) {
        if (seeking) return SyncAction.OkAction;
        // Positive delta means the player runs ahead of the wanted position.
        float delta = actualMs - wantMs, dt = Math.Abs(delta);
        // Drift over 1200 ms is corrected by seeking, with negative targets clamped to 0.
        if (dt > ReplayConst.SeekTolMs) return new SyncAction.Seek { ToMs = wantMs < 0 ? 0 : wantMs };
        if (dt > ReplayConst.NudgeTolMs) {
            // Speed scales by 1% per 100 ms of drift: rate 1 and +500 ms give 0.95, while −800 ms
            // gives 1.08, clamped to 0.25–4.
            float scaled = rate * (1 - delta / 10_000);
            return new SyncAction.Nudge { Speed = Math.Clamp(scaled, 0.25f, 4.0f) };
        }
        return SyncAction.OkAction;
    }

    /// <summary>Past the media's own known end by more than 200 ms.</summary>
    public static bool MediaEnded(long wantMs, long durationMs) => durationMs > 0 && wantMs > durationMs + ReplayConst.MediaEndTolMs;

    /// <summary>The main variant while its upload state is set and not "complete", else null.</summary>
    public static ReplayVariant? PartialVariant(SegRuntime rt, ReplayVariant? main) {
        ReplayVariant? main0 = main;
        return main0 != null && main0.UploadState.Length > 0 && main0.UploadState != "complete" ? main0 : null;
    }
}

/// <summary>The wall clock an open replay runs on, abstracted behind an injected millisecond source so the anchor/rate/seek math is deterministic under test.</summary>
public sealed class ReplayClock {
    private readonly Func<long> _nowMs;
    /// <summary>
    /// While playing, position is the anchor position plus wall time since the anchor times Rate:
    /// anchor 10_000, 2_000 ms elapsed and rate 1.5 give 13_000.
    /// </summary>
    private long _anchorPositionMs, _anchorWallMs;
    public float Rate { get; private set; } = 1f;
    public ReplayClock(Func<long> nowMs) => _nowMs = nowMs;
    public bool Playing { get; private set; }
    public long PositionMs() => Playing ? _anchorPositionMs + (long)((_nowMs() - _anchorWallMs) * Rate) : _anchorPositionMs;
    /// <summary>
    /// Resets the wall anchor too, so elapsed time restarts from the new position whether playing
    /// or paused.
    /// </summary>
    public void SeekTo(long ms) { _anchorPositionMs = ms < 0 ? 0 : ms; _anchorWallMs = _nowMs(); }
    public void Play() {
        if (Playing) return;
        // Re-anchoring wall time keeps the paused interval out of the position.
        _anchorWallMs = _nowMs();
        Playing = true;
    }
    public void Pause() {
        if (!Playing) return;
        // Must capture the position before clearing Playing, since PositionMs ignores elapsed time
        // once paused.
        _anchorPositionMs = PositionMs();
        Playing = false;
    }
    public void ChangeRate(float r) {
        // Folds time elapsed at the old rate into the anchor, so the new rate only applies from
        // now on; while paused the anchor is unchanged.
        _anchorPositionMs = PositionMs();
        _anchorWallMs = _nowMs();
        Rate = r;
    }
}

/// <summary>The span [0, total] a set of stacked rails lays out over.</summary>
public sealed class RailsGeometry {
    private readonly long _span;
    public RailsGeometry(long totalMs) {
        TotalMs = totalMs;
        // A floor of 1 avoids dividing by zero, so a zero total maps offsets to 0 or 1.
        _span = totalMs > 1 ? totalMs : 1;
    }
    public long TotalMs { get; }
    /// <summary>
    /// Total 120_000 and rel 30_000 give 0.25; values outside the span clamp to 0 or 1.
    /// </summary>
    public float Fraction(long relMs) => (float)Math.Clamp((double)relMs / _span, 0, 1);

    /// <summary>The part of one track's media a rail draws as (start, end) ms: from the media start to the earlier of the recording's end and the media's end, never before the start; null when the media start is unknown.</summary>
    public (long Start, long End)? Span(SegRuntime rt, ReplayVariant? track, bool isAudio) {
        if (ReplayTimelineLogic.MediaStartMs(rt, track) is not long a) return null;
        var dur = isAudio ? rt.AudioMs : rt.MediaMs;
        long? media = dur <= 0 ? null : a + dur;
        // Prefers the recording end, then the media end, then a zero-length span. Media start
        // 5_000 with 60_000 of media and EndMs 50_000 gives (5000, 50000), EndMs 70_000 gives
        // (5000, 65000), and EndMs 3_000 is raised to (5000, 5000).
        var end = rt.EndMs ?? media ?? a;
        if (media is long m && m < end) end = m;
        return (a, Math.Max(a, end));
    }

}

// MARK: - 状态层

/// <summary>单段的运行态快照。</summary>
public sealed class SegRuntime
{
    /// <summary>
    /// Stores ReplayTimelineLogic.RelMs of the segment's offset and end against zeroAtMs. Both are
    /// computed once here, while the public fields below change during playback.
    /// </summary>
    public SegRuntime(ReplaySegment seg, long zeroAtMs)
    {
        Seg = seg;
        ZeroAtMs = zeroAtMs;
        OffsetMs = ReplayTimelineLogic.RelMs(seg.OffsetMs, zeroAtMs);
        EndMs = ReplayTimelineLogic.RelMs(seg.EndMs, zeroAtMs);
    }

    public ReplaySegment Seg { get; }
    public long ZeroAtMs { get; }
    public long? OffsetMs { get; }
    public long? EndMs { get; }

    public string Participant => Seg.Participant;
    public string Source => Seg.Source;
    public string Key => Seg.Key;

    /// <summary>段本身或任一码流档可播。</summary>
    public bool Playable => Seg.Playable || Seg.Variants.Exists(v => v.Playable);

    /// <summary>来源不是进房记录、帧清单或录制起点的段算估算段。</summary>
    public bool Estimated => Source.Length > 0 && Source != "presence" && Source != "manifest" && Source != "recStart";

    /// <summary>段媒体时间。</summary>
    public long MediaMs;

    /// <summary>音轨自己的位置(分轨音频段)。</summary>
    public long AudioMs;

    public long? StartMs;

    public bool HeadAligned;
    public bool TailAligned;
    public bool Failed;

    /// <summary>当前选中的码流档;null = 服务端默认。</summary>
    public string? PickedKind;

    public long? AnchorRecStartMs;

    /// <summary>当前实际播的 URL / 音频 URL。</summary>
    public string ActiveUrl = "";

    public string ActiveAudioUrl = "";
}

/// <summary>一格的运行态。</summary>
public sealed class TileRuntime
{
    public TileRuntime(ReplayTile tile, long zeroAtMs)
    {
        Tile = tile;
        // Each segment gets its own SegRuntime built with the same zero moment as the tile.
        Segments = tile.Segments.ConvertAll(s => new SegRuntime(s, zeroAtMs));
    }

    public ReplayTile Tile { get; }
    public List<SegRuntime> Segments { get; }
    public string Role => Tile.Role;
    public string Label => Tile.Label;

    /// <summary>任一段可播。</summary>
    public bool HasPlayable => Segments.Exists(s => s.Playable);

    /// <summary>
    /// Starts at -1, the same no-selection value that SegmentPick.Index uses.
    /// </summary>
    public int ActiveIndex = -1;
}

/// <summary>`pickActiveSegment` 的结果。</summary>
public sealed class SegmentPick
{
    public SegRuntime? Segment;
    public SegRuntime? Next;
    public SegRuntime? Previous;
    public int Index = -1;
}

/// <summary>`reconcileTile` 的一档:既是决策结果,也是执行载体。</summary>
public abstract class SyncAction
{
    /// <summary>
    /// Ok has no fields, so a single shared instance serves every no-op result.
    /// </summary>
    public static readonly Ok OkAction = new();

    public sealed class Ok : SyncAction
    {
    }

    public sealed class Seek : SyncAction
    {
        public long ToMs;
    }

    public sealed class Nudge : SyncAction
    {
        public float Speed;
    }

    public sealed class WaitPrepared : SyncAction
    {
    }
}
