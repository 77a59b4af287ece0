/*
 * Drives replay playback for several recorded tracks against one shared clock, or lets each track
 * run alone when the payload carries no timeline. The host calls Tick repeatedly. In timeline
 * mode, Tick reads the clock into PositionMs and picks the segment each track covers at that
 * moment. It attaches a new player when the tile is not already attached to that segment and
 * variant, and SyncTile and SyncMedia pull that player to the wanted media offset by seeking or
 * changing speed. Play, Pause, SeekTo, scrubbing and rate changes only move shared state and the
 * clock, and the players catch up on the next Tick. Player open and failure callbacks write real
 * durations and error text back into segment state, and PreviewAt runs the same SyncTile path
 * without creating players.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace BrivoDor;

/// <summary>
/// 回放画面的核心。它管三样东西:哪一秒播哪一段的画面(切换 = 释放一个播放器再造
/// 一个,绝不叠两个)、进度怎么涨(窗口每帧调一次 Tick)、每一路该在媒体内的第几毫秒。
///
/// 它不碰任何界面:画面交给宿主(通过 HostLookup 把每一路的播放器接上视频宿主)。
/// 时钟可以换成假时钟,规则能在没有窗口的情况下反复试。
/// </summary>
public sealed class ReplayPlayerEngine : IDisposable
{
    public ReplayPayload Payload { get; }
    /// <summary>
    /// Timeline origin; Attach subtracts it from a variant's recording start (via RelMs) to place
    /// that variant on the shared course timeline.
    /// </summary>
    public long ZeroAtMs { get; }

    /// <summary>
    /// True exactly when the payload has no timeline; every tile then plays by its own position and
    /// the shared clock is never used.
    /// </summary>
    public bool Independent { get; }
    public List<ReplayTileState> Tiles { get; }
    /// <summary>
    /// The constructor gives a timeline at least 1000 ms, so a timeline declaring DurationMs 0
    /// still yields TotalMs 1000; independent payloads start at 0.
    /// </summary>
    public long TotalMs { get; private set; }

    /// <summary>课程内位置(所有路共用一份)。</summary>
    public long PositionMs { get; private set; }

    public bool Playing { get; private set; }

    /// <summary>播放倍速(1 = 原速)。</summary>
    public float Rate { get; private set; } = 1f;

    /// <summary>
    /// Compares with a 0.01 tolerance because Rate is a float, so IsRate(1.5f) is true when Rate is
    /// 1.499f.
    /// </summary>
    public bool IsRate(float r) => Math.Abs(Rate - r) < 0.01f;

    /// <summary>哪一路在出声(同一时刻只有一路)。null = 都静音。</summary>
    public string? AudioRole { get; private set; }

    /// <summary>
    /// 播放器开好、拿到真实时长或预览刷新时递增。宿主靠它判断是否需要重画
    /// 预览 rail 和课程边界。
    /// </summary>
    public int RailsVersion { get; private set; }

    /// <summary>预览模式:只读取状态,不建任何播放器、不动任何画面。</summary>
    public bool PreviewMode;

    // 课程回放共用的时钟;测试可换成可控的钟。
    readonly ReplayClock _clock;
    readonly string _preferredAudioTileRole;
    /// <summary>
    /// While set, the timeline Tick returns before moving PositionMs or touching players, so the
    /// value SeekTo wrote survives until EndScrub.
    /// </summary>
    bool _scrubbing;
    bool _disposed;
    /// <summary>
    /// Maps a role to its video host. CreatePlayer hands it only main (video) players, and
    /// ReleasePlayers clears it before disposing them.
    /// </summary>
    public Func<string, ITileVideoHost?>? HostLookup;

    public ReplayPlayerEngine(ReplayPayload payload, string preferredAudioTileRole = "host", Func<long>? nowMs = null)
    {
        Payload = payload;
        _preferredAudioTileRole = preferredAudioTileRole;
        ZeroAtMs = payload.Timeline?.ZeroAtMs ?? 0;
        Independent = payload.Timeline == null;
        Tiles = payload.Tiles.ConvertAll(t => new ReplayTileState(t, ZeroAtMs));
        TotalMs = Math.Max(payload.Timeline?.DurationMs ?? 0, Independent ? 0 : 1000);
        // Environment.TickCount64 is the default time source; passing nowMs swaps in a
        // controllable clock.
        _clock = new ReplayClock(nowMs ?? (() => Environment.TickCount64));
    }

    public void TogglePlay()
    {
        if (Playing) Pause(); else Play();
    }

    public void Play()
    {
        if (Independent)
        {
            // 散录没有共用时间轴:只让各自标着在播的那几路接着放。
            Playing = true;
            foreach (var tile in Tiles)
            {
                EnsureAttached(tile);
                if (tile.Playing) ApplyPlayState(tile);
            }
            return;
        }
        // Pressing play at or past the end restarts the course: with TotalMs 60000 and PositionMs
        // 60000, playback resumes from 0.
        if (TotalMs > 0 && PositionMs >= TotalMs) PositionMs = 0;
        // The clock must be moved to PositionMs before it starts counting; the Tick that follows
        // then pushes every tile toward that position.
        _clock.SeekTo(PositionMs);
        _clock.Play();
        Playing = true;
        Tick();
    }

    public void Pause()
    {
        Playing = false;
        if (!Independent) _clock.Pause();
        // ApplyPlayState goes by each tile's own Playing flag; in timeline mode the next Tick's
        // SyncTile copies the engine's Playing=false into that flag and pauses the players.
        // Independent tiles keep their flag (so Play resumes them) and their players pause here.
        foreach (var tile in Tiles)
        {
            if (Independent) PausePlayers(tile);
            else ApplyPlayState(tile);
        }
    }

    /// <summary>只改进度记号;播放器在 EndScrub / Tick 时再追上来。</summary>
    public void SeekTo(long ms)
    {
        // The upper bound is TotalMs when it is positive; otherwise it is ms itself, so only
        // negatives are clamped. With TotalMs 60000, 90000 becomes 60000 and -500 becomes 0.
        PositionMs = Math.Clamp(ms, 0, TotalMs > 0 ? TotalMs : Math.Max(ms, 0));
    }

    public void BeginScrub() => _scrubbing = true;

    public void EndScrub()
    {
        _scrubbing = false;
        // The clock is repositioned only with a shared timeline, then Tick realigns every tile to
        // the new PositionMs.
        if (!Independent) _clock.SeekTo(PositionMs);
        Tick();
    }

    /// <summary>跳到某个位置并让各路立刻接上去放。</summary>
    public void SeekToAndSync(long ms)
    {
        SeekTo(ms);
        EndScrub();
    }

    public void SetPlaybackRate(float r)
    {
        Rate = r;
        // Rate is also passed into SyncActionFor on later ticks, so drift correction takes the new
        // speed into account.
        if (!Independent) _clock.ChangeRate(r);
        foreach (var tile in Tiles)
        {
            if (tile.MainPlayer is { } mp) mp.Speed = r;
        }
    }

    public void SetAudioSource(string? role)
    {
        AudioRole = role;
        // Only the tile whose role equals role is unmuted; null leaves every player muted.
        ApplyVolumes();
    }

    /// <summary>换一路正在播的变体:保持当前时间,从同一起点继续。</summary>
    public void PickVariant(string role, string kind)
    {
        var tile = Tiles.Find(x => x.Runtime.Role == role);
        if (tile == null) return;
        var active = tile.Runtime.ActiveIndex;
        // Only the currently active segment can switch variants; ActiveIndex -1 (no active
        // segment) exits here.
        if (active < 0 || active >= tile.Runtime.Segments.Count) return;
        var seg = tile.Runtime.Segments[active];
        if (seg.PickedKind == kind) return;
        seg.PickedKind = kind;
        tile.AttachedKey = "";     // 强制重建播放器
        var main = ReplayTimelineLogic.MainVariant(seg);
        // WantMs is set before Tick because Attach, which Tick calls before SyncTile, copies it
        // into PendingSeekMs. With PositionMs 90000 and a media start of 30000, the new player
        // seeks to 60000; an unknown media start counts as 0.
        tile.WantMs = PositionMs - (ReplayTimelineLogic.MediaStartMs(seg, main) ?? 0);
        Tick();
    }

    /// <summary>切换一路画面的播放/暂停。</summary>
    public void ToggleTile(string role)
    {
        var tile = Tiles.Find(x => x.Runtime.Role == role);
        if (tile == null) return;
        // Gives the tile a player on its first playable segment if it has none, so the toggle has
        // something to start.
        EnsureAttached(tile);
        tile.Playing = !tile.Playing;
        ApplyPlayState(tile);
    }

    /// <summary>默认出声在哪一路:先看偏好的那一路,再依次 host / participant / screen,取第一路有非 raw 主变体的。</summary>
    public string? DefaultAudioRole()
    {
        var order = new List<string> { _preferredAudioTileRole, "host", "participant", "screen" };
        // Distinct drops the repeat when the preferred role is also one of the fixed roles, so
        // "host" is not scanned twice.
        foreach (var role in order.Distinct())
        {
            var tile = Tiles.Find(x => x.Runtime.Role == role);
            if (tile == null) continue;
            foreach (var seg in tile.Runtime.Segments)
            {
                var main = ReplayTimelineLogic.MainVariant(seg);
                if (main != null && main.Kind != "raw") return role;
            }
        }
        return null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Marks the engine disposed so later Tick calls return immediately; a second Dispose does
        // nothing.
        _disposed = true;
        foreach (var tile in Tiles) ReleasePlayers(tile);
    }

    /// <summary>
    /// 把当前进度落到每一路上:该显示哪段画面、从多少毫秒开始、要不要追进度/暂停。
    /// 切段会释放旧播放器造新的;同段内的偏差靠 Seek 或调速再收敛。
    /// </summary>
    public void Tick()
    {
        if (_disposed) return;
        if (Independent) { TickIndependent(); return; }
        if (_scrubbing) return;
        if (Playing)
        {
            var p = _clock.PositionMs();
            // The clock can overshoot the end between ticks: with TotalMs 60000 and a clock
            // reading of 60120, PositionMs is pinned to 60000 and playback pauses.
            if (TotalMs >= 1 && p > TotalMs) { PositionMs = TotalMs; Pause(); }
            else PositionMs = p;
        }
        var ms = PositionMs;
        foreach (var tile in Tiles)
        {
            var run = tile.Runtime;
            // 没有任何能放的内容 —— 不建播放器。
            if (run.Segments.Count == 0 || !run.HasPlayable) { PauseTile(tile); continue; }
            // The pick carries the segment, its index, and the neighbouring Previous and Next
            // segments that DescribeEmptyState uses.
            var pick = ReplayTimelineLogic.PickSegment(run.Segments, ms);
            var seg = pick.Segment;
            // 没有可播段:说清这条空档是为什么(没开始 / 已结束 / 还在补传)。
            if (seg == null || !seg.Playable)
            {
                PauseTile(tile);
                // ActiveIndex -1 is the "no active segment" marker that PickVariant checks.
                run.ActiveIndex = -1;
                tile.Active = false;
                DescribeEmptyState(tile, pick);
                continue;
            }
            var main = ReplayTimelineLogic.MainVariant(seg);
            var aux = ReplayTimelineLogic.CompanionAudio(seg, main);
            // Attach releases any existing players first, so a segment or variant change replaces
            // the player rather than adding one.
            if (!tile.IsAttachedTo(seg, main, aux)) Attach(tile, seg, main, aux);
            run.ActiveIndex = pick.Index;
            tile.VariantKind = main?.Kind ?? "";     // 段内现在用哪一路变体
            var playableVariants = seg.Seg.Variants.FindAll(v => v.Playable);
            // The variant switcher is offered only when more than one variant of this segment is
            // playable.
            tile.HasVariants = playableVariants.Count > 1;
            SyncTile(tile, seg, main, aux, ms);
        }
    }

    /// <summary>
    /// 散录的 Tick。它没有共用时间轴,每一路各放各的,放到头就停,谁也不联动谁。
    /// </summary>
    void TickIndependent()
    {
        foreach (var tile in Tiles)
        {
            EnsureAttached(tile);
            // A tile is skipped until its player has raised Opened, because its position and
            // duration are not meaningful before then.
            if (tile.MainPlayer is not { } mp || !tile.Prepared) continue;
            tile.LocalPositionMs = mp.PositionMs;
            var dur = mp.DurationMs;
            // Uses a 200 ms tolerance: with a duration of 60000, the tile stops once its position
            // reaches 59800.
            if (tile.Playing && dur > 0 && tile.LocalPositionMs >= dur - ReplayConst.MediaEndTolMs)
            {
                // 放到头就停,不从头接着放
                tile.Playing = false;
                ApplyPlayState(tile);
            }
        }
    }

    /// <summary>
    /// 没有可播段:说清为什么,而不是画面铺黑。原因从段的变体反查:
    /// 声明过、但还没传完的;否则看是还没开始还是已经播完。
    /// </summary>
    void DescribeEmptyState(ReplayTileState tile, SegmentPick pick)
    {
        tile.Playing = false;
        if (tile.ErrorNote.Length > 0) return;   // 放不出来的说明由 Attach 写,这里不盖
        // Looks at the nearest earlier segment first, else the next one, for variants that
        // declared an upload.
        var shown = pick.Previous ?? pick.Next;
        // An empty UploadState counts as undeclared and "complete" is excluded, so only declared
        // but unfinished uploads remain.
        var declared = shown?.Seg.Variants.FindAll(v => v.UploadState.Length > 0 && v.UploadState != "complete");
        if (declared is { Count: > 0 })
        {
            var v = declared[0];
            tile.StatusText = v.UploadState == "uploading" ? "补传中" : "待补传";
            // A percentage is shown only while uploading with a known expected size; otherwise the
            // generic declared-file text is used.
            tile.Placeholder = v.UploadState == "uploading" && v.ExpectedSize > 0
                ? $"这一路正在补传 · {v.Progress}%"
                : "这一路的内容还没传上来(客户端声明有这份文件)";
            return;
        }
        var next = pick.Next;
        if (next != null)
        {
            // 这一路还没开始:告诉人还要多久。
            var start = ReplayTimelineLogic.EffectiveStart(next);
            tile.StatusText = "未开始";
            // The countdown is the start minus the current position: a start of 90000 at
            // PositionMs 60000 formats 30000 ms.
            tile.Placeholder = start == null ? "这一路还没开始" : "这一路还没开始 · " + ReplayTimelineLogic.FmtClock(start.Value - PositionMs) + " 后开始";
        }
        else
        {
            tile.StatusText = "已结束";
            tile.Placeholder = "这一路已经播完";
        }
    }

    void SyncTile(ReplayTileState tile, SegRuntime seg, ReplayVariant? main, ReplayVariant? audio, long nowMs)
    {
        var mediaStart = ReplayTimelineLogic.MediaStartMs(seg, main);
        // A negative result means the media has not begun. At nowMs 10000 with a media start of
        // 15000, wantMs is -5000; an unknown start gives -1.
        var wantMs = mediaStart == null ? -1 : nowMs - mediaStart.Value;
        tile.WantMs = wantMs;
        var audioStart = audio == null ? null : ReplayTimelineLogic.MediaStartMs(seg, audio);
        var audioWantMs = audioStart == null ? -1 : nowMs - audioStart.Value;
        tile.AudioWantMs = audioWantMs;
        // 这一段还没传完 → 在画面角上说明,别的丝毫不变。
        var partial = ReplayTimelineLogic.PartialVariant(seg, main);
        tile.ShortNote = partial == null ? ""
            : partial.UploadState == "uploading" && partial.ExpectedSize > 0
                ? $"这一路还没传完 · 已到 {partial.Progress}%"
                : "这一路还没传完(客户端已声明这份文件)";
        tile.OffsetNote = seg.HeadAligned
            ? "按录制起点 · " + ReplayTimelineLogic.FmtClock(mediaStart ?? 0)
            : seg.TailAligned
                ? "按结束对齐 · " + ReplayTimelineLogic.FmtClock(mediaStart ?? 0)
                : "";
        var mediaEnded = ReplayTimelineLogic.MediaEnded(wantMs, seg.MediaMs);
        // Companion audio keeps the tile alive when its offset is non-negative and either its
        // length is unknown (AudioMs ≤ 0) or the offset is within 200 ms past it. With AudioMs
        // 120000, an offset of 120150 continues and 120300 does not.
        var audioContinues = audio != null && audioWantMs >= 0 && (!(seg.AudioMs > 0) || !(audioWantMs > seg.AudioMs + ReplayConst.MediaEndTolMs));

        if (wantMs < 0 && !audioContinues)
        {
            PauseTile(tile);
            tile.Active = false;
            tile.StatusText = "未开始";
            tile.Placeholder = "这一路还没开始 · 从 " + ReplayTimelineLogic.FmtClock(mediaStart ?? 0) + " 起才有画面";
            return;
        }
        if (mediaEnded && !audioContinues)
        {
            PauseTile(tile);
            tile.Active = false;
            tile.StatusText = "已结束";
            tile.Placeholder = "这一路已经播完";
            return;
        }
        tile.Active = true;
        tile.Playing = Playing;
        // Reaching here means the tile is playable again, so any earlier failure note is cleared.
        tile.ErrorNote = "";
        tile.StatusText = Playing ? "播放中" : "就绪";
        tile.Placeholder = "";
        if (PreviewMode) return;        // 预览:只取状态,不建播放器、不动画面
        if (tile.MainPlayer is { } mp && tile.Prepared)
        {
            SyncMedia(tile, wantMs, mp, seg.MediaMs, isAudio: false);
        }
        else if (wantMs >= 0) tile.PendingSeekMs = wantMs;
        if (audio != null && tile.AudioPlayer is { } amp && tile.AudioPrepared)
        {
            SyncMedia(tile, audioWantMs, amp, seg.AudioMs, isAudio: true);
        }
        else if (audio != null && audioWantMs >= 0)
        {
            tile.AudioPendingSeekMs = audioWantMs;   // 播放器还在开,开好就 seek 过去
        }
        // Applies the copied engine Playing flag to both players through the cached-state check in
        // SetPlaying.
        ApplyPlayState(tile);
    }

    /// <summary>把一份媒体(视频或伴音)推到它该在的位置。</summary>
    void SyncMedia(ReplayTileState tile, long wantMs, ReplayMediaPlayer mp, long durationMs, bool isAudio)
    {
        // 还没开始或已经放完:不往后 seek。视频停住;伴音不动,它可能还在接着放。
        if (wantMs < 0 || (durationMs > 0 && wantMs > durationMs + ReplayConst.MediaEndTolMs))
        {
            if (!isAudio) SetPlaying(tile, mp, false);
            return;
        }
        // SyncActionFor chooses a hard seek, a speed nudge or a wait, from the in-flight Seeking
        // flag, the wanted and actual positions, the duration and Rate.
        switch (ReplayTimelineLogic.SyncActionFor(tile.Seeking, wantMs, mp.PositionMs, durationMs, Rate))
        {
            case SyncAction.Seek seek:
                // Seeking stays set until the player reopens or is released, and it is passed back
                // into SyncActionFor on later ticks.
                tile.Seeking = true;
                SeekToMs(mp, Math.Max(0, seek.ToMs));
                break;
            case SyncAction.Nudge nudge:
                // Speed is only nudged while playing, so a paused tile keeps its speed.
                if (Playing) mp.Speed = nudge.Speed;
                break;
            case SyncAction.WaitPrepared:
                // 播放器还没准备好:记下位置,开好后再 seek。
                if (isAudio) tile.AudioPendingSeekMs = wantMs;
                else tile.PendingSeekMs = wantMs;
                return;
        }
        // Skipped on WaitPrepared, so a player that is not ready is never told to play.
        SetPlaying(tile, mp, Playing && tile.Active, isAudio);
    }

    static void SeekToMs(ReplayMediaPlayer mp, long ms)
    {
        mp.PositionMs = ms;
    }

    void ApplyPlayState(ReplayTileState tile)
    {
        if (tile.MainPlayer is { } mp) SetPlaying(tile, mp, tile.Playing && (Independent || tile.Active));
        if (tile.AudioPlayer is { } amp) SetPlaying(tile, amp, tile.Playing && (Independent || tile.Active), isAudio: true);
    }

    static void SetPlaying(ReplayTileState tile, ReplayMediaPlayer mp, bool play, bool isAudio = false)
    {
        // Caches the last command so Play or Pause is sent only on a change, not on every tick;
        // Attach and ReleasePlayers reset the cache so a new player gets a real Play.
        if ((isAudio ? tile.AudioPlaying : tile.MainPlaying) == play) return;
        if (isAudio) tile.AudioPlaying = play; else tile.MainPlaying = play;
        if (play) mp.Play(); else mp.Pause();
    }

    void PauseTile(ReplayTileState tile)
    {
        tile.Playing = false;
        PausePlayers(tile);
    }

    /// <summary>Pauses the tile's players and leaves its own Playing flag as it is.</summary>
    void PausePlayers(ReplayTileState tile)
    {
        if (tile.MainPlayer is { } mp) SetPlaying(tile, mp, false);
        if (tile.AudioPlayer is { } amp) SetPlaying(tile, amp, false, isAudio: true);
    }

    /// <summary>还没有播放器时,接到这一路第一段可播的内容上。</summary>
    void EnsureAttached(ReplayTileState tile)
    {
        if (tile.MainPlayer != null) return;
        // Takes the first playable segment regardless of position; independent mode and ToggleTile
        // rely on this.
        var seg = tile.Runtime.Segments.Find(s => s.Playable);
        if (seg == null) return;
        var main = ReplayTimelineLogic.MainVariant(seg);
        var aux = ReplayTimelineLogic.CompanionAudio(seg, main);
        Attach(tile, seg, main, aux);
    }

    void Attach(ReplayTileState tile, SegRuntime seg, ReplayVariant? main, ReplayVariant? audio)
    {
        ReleasePlayers(tile);
        // With no main variant or in preview, the tile is left with no player after the release
        // above.
        if (main == null || PreviewMode) return;   // 预览:不装播放器
        seg.AnchorRecStartMs = ReplayTimelineLogic.RelMs(main.RecStartMs, ZeroAtMs);
        seg.ActiveUrl = main.ViewUrl;
        seg.ActiveAudioUrl = audio?.ViewUrl ?? "";
        tile.AttachedKey = seg.Key;
        tile.AttachedMainUrl = main.ViewUrl;
        tile.AttachedAudioUrl = audio?.ViewUrl ?? "";
        tile.Prepared = false;
        tile.AudioPrepared = false;
        tile.MainPlaying = false;
        tile.AudioPlaying = false;
        tile.ErrorNote = "";
        // Carries the last computed offsets so the new player seeks there once it opens; negative
        // offsets mean no pending seek.
        tile.PendingSeekMs = tile.WantMs >= 0 ? tile.WantMs : null;
        tile.AudioPendingSeekMs = tile.AudioWantMs >= 0 ? tile.AudioWantMs : null;
        var failed = false;
        tile.MainPlayer = CreatePlayer(tile, seg, main.ViewUrl, false, (mp, durMs) =>
        {
            tile.Prepared = true;
            tile.Seeking = false;
            // 用解出来的真实时长补齐这一段。
            if (main.Kind != "audio") ReplayTimelineLogic.ApplyDuration(seg, durMs); else seg.MediaMs = durMs;
            // The pending seek is applied once, clamped at 0, then cleared.
            if (tile.PendingSeekMs is { } ms) { SeekToMs(mp, Math.Max(0, ms)); tile.PendingSeekMs = null; }
            // Bumped so the host redraws rails with the real duration.
            RailsVersion++;
        }, msg => { failed = true; tile.ErrorNote = msg; seg.Failed = true; var role = tile.Runtime.Role; ReleasePlayers(tile); tile.StatusText = "放不出来"; tile.Placeholder = HevcHint(role, msg); });
        if (failed) { ReleasePlayers(tile); return; }
        if (audio != null)
        {
            tile.AudioPlayer = CreatePlayer(tile, seg, audio.ViewUrl, true, (mp2, durMs) =>
            {
                tile.AudioPrepared = true;
                seg.AudioMs = durMs;
                if (tile.AudioPendingSeekMs is { } ams) { SeekToMs(mp2, Math.Max(0, ams)); tile.AudioPendingSeekMs = null; }
                RailsVersion++;   // 伴音时长落定
            }, msg =>
            {
                // 伴音放不出来时画面照样能看:只记一笔日志,不当放不出来处理。
                NordeLix.NordeLixLog.D("replay audio track failed: role=" + tile.Runtime.Role + " " + msg);
            });
        }
        ApplyVolumes();
    }

    /// <summary>
    /// 放不出来时告诉人原因 —— 最常见的是屏幕这一路是 HEVC 编码,
    /// 这台电脑没装 HEVC 视频扩展时解码器初始化失败,错误码 0xC00D5212。
    /// </summary>
    static string HevcHint(string role, string error)
    {
        // A decoder problem is recognised by these substrings in the error text; the two ASCII
        // checks ignore case.
        var decoder = error.Contains("0xC00D5212", StringComparison.OrdinalIgnoreCase)
            || error.Contains("codec", StringComparison.OrdinalIgnoreCase)
            || error.Contains("解码", StringComparison.Ordinal)
            || error.Contains("编解码", StringComparison.Ordinal);
        // The screen track gets the specific HEVC extension hint; other tracks get a generic
        // missing-decoder hint.
        if (role == "screen" && decoder) return "这一路暂时放不出来 · 这台电脑缺 HEVC 视频扩展(H.265)";
        return decoder ? "这一路暂时放不出来 · 这台电脑缺对应的解码器" : "这一路暂时放不出来";
    }

    ReplayMediaPlayer CreatePlayer(ReplayTileState tile, SegRuntime seg, string url, bool isAudio, Action<ReplayMediaPlayer, long> onPrepared, Action<string> onError)
    {
        var mp = new ReplayMediaPlayer();
        // Both handlers are attached before Open is called.
        mp.Opened += (p, dur) => onPrepared(p, dur);
        mp.Failed += msg =>
        {
            NordeLix.NordeLixLog.D($"replay media failed: seg={seg.Key} audio={isAudio} url={SafeUrl(url)} err={msg}");
            ErrorReporter.ReportErrorText("playback", "media failed", msg, "replay",
                new Dictionary<string, string> { ["seg"] = seg.Key, ["audio"] = isAudio ? "1" : "0", ["role"] = tile.Runtime.Role });
            onError(msg);
        };
        // Only the video player is handed to the role's host, before it opens; audio-only players
        // get no host.
        if (!isAudio) HostLookup?.Invoke(tile.Runtime.Role)?.SetPlayer(mp);
        // An exception thrown by Open is logged, reported and routed to onError like a Failed
        // event, and the player is still returned.
        try { mp.Open(url, isAudio); } catch (Exception ex) { NordeLix.NordeLixLog.D("replay media source invalid: " + ex.Message); ErrorReporter.ReportError("playback", "回放媒体源打开失败", ex, "replay", new Dictionary<string, string> { ["seg"] = seg.Key, ["audio"] = isAudio ? "1" : "0", ["role"] = tile.Runtime.Role }); onError(ex.Message); }
        return mp;
    }

    void ReleasePlayers(ReplayTileState tile)
    {
        if (tile.MainPlayer is { } mp)
        {
            // 播放器释放前先把画面从视频宿主摘下,免得宿主拿着已释放的播放器。
            HostLookup?.Invoke(tile.Runtime.Role)?.SetPlayer(null);
            mp.Dispose();
            tile.MainPlayer = null;
        }
        if (tile.AudioPlayer is { } amp)
        {
            amp.Dispose();
            tile.AudioPlayer = null;
        }
        // Resets every readiness and playing flag so the next attach starts from a clean state.
        tile.Prepared = false;
        tile.AudioPrepared = false;
        tile.Seeking = false;
        tile.MainPlaying = false;
        tile.AudioPlaying = false;
    }

    void ApplyVolumes()
    {
        foreach (var tile in Tiles)
        {
            // Both the main player and the companion audio of the selected role are unmuted; every
            // other player is muted.
            var on = tile.Runtime.Role == AudioRole;
            if (tile.MainPlayer is { } mp) mp.IsMuted = !on;
            if (tile.AudioPlayer is { } amp) amp.IsMuted = !on;
        }
    }

    /// <summary>
    /// 预览:把整份回放时间轴驱动到 <paramref name="positionMs"/> 所在的那一段,
    /// 算出每一路的状态 —— 但不建播放器。走的是和正常播放同一条路 SyncTile。
    /// </summary>
    public void PreviewAt(long positionMs)
    {
        PreviewMode = true;
        // Playing is set so SyncTile reports each active tile as playing rather than ready.
        Playing = true;
        PositionMs = Math.Clamp(positionMs, 0, TotalMs > 0 ? TotalMs : Math.Max(positionMs, 0));
        foreach (var tile in Tiles)
        {
            var run = tile.Runtime;
            var pick = ReplayTimelineLogic.PickSegment(run.Segments, PositionMs);
            var seg = pick.Segment;
            // Only a missing segment is treated as empty here; a segment that is not Playable
            // still goes through SyncTile.
            if (seg == null) { run.ActiveIndex = -1; DescribeEmptyState(tile, pick); continue; }
            var main = ReplayTimelineLogic.MainVariant(seg);
            // 预览不放:用主变体声明的时长把这一段的长度定下来。
            var main2 = main != null ? main.DurationMs : 0;
            // Only a positive declared duration is applied.
            if (main2 > 0) ReplayTimelineLogic.ApplyDuration(seg, main2);
            run.ActiveIndex = pick.Index;
            tile.VariantKind = main?.Kind ?? "";
            tile.HasVariants = seg.Seg.Variants.FindAll(v => v.Playable).Count > 1;
            SyncTile(tile, seg, main, ReplayTimelineLogic.CompanionAudio(seg, main), PositionMs);
        }
        RailsVersion++;   // 宿主用它刷预览 rail / 课程边界
    }

    static void Try(Action a) { try { a(); } catch (Exception) { } }
    static T Try<T>(Func<T> f, T fallback) { try { return f(); } catch (Exception) { return fallback; } }
    static string SafeUrl(string url) => url.Length <= 96 ? url : url[..96] + "…";   // 日志里只带前 96 个字符
}

public sealed class ReplayRowTemplateSelector : System.Windows.Controls.DataTemplateSelector
{
    public System.Windows.DataTemplate? Classroom { get; set; }
    public System.Windows.DataTemplate? Meeting { get; set; }
    public System.Windows.DataTemplate? Hint { get; set; }

    /// <summary>
    /// Picks a row template by item type; any item of another type falls back to the Classroom
    /// template.
    /// </summary>
    public override System.Windows.DataTemplate? SelectTemplate(object item, System.Windows.DependencyObject container)
        => item switch
        {
            HomeWindow.ReplayItem => Classroom,
            HomeWindow.MeetingReplayRow => Meeting,
            HomeWindow.ReplayHintRow => Hint,
            _ => Classroom,
        };
}
