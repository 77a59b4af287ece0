/*
 * Turns replay data into the strings the side panels show: the minutes panel state and its kicker,
 * the transcript heading from a sentence count, and the seven course-info rows. MinutesView picks
 * Ready whenever the minutes body has non-blank text, and only otherwise falls back to the server
 * status string. InfoRows accepts a null payload and shows any missing value as a dash. Times
 * arrive as Unix milliseconds or seconds and become local wall-clock text; zero, negative or
 * out-of-range input becomes a dash.
 */
using System.Globalization;

namespace BrivoDor;

/// <summary>
/// 回放页 UI 层的纯逻辑(真源:ReplayView.js:43-125)。
///
/// 只放"数据变成字符串 / 行"的纯函数:纪要的正文形态与空态判定、逐字稿的计数标题、
/// 课程信息 7 行、零时刻的墙钟换算。不碰 WPF 对象。
/// </summary>
public static class ReplaySideText
{
    /// <summary>未生成纪要时的默认小标题。</summary>
    public const string MinutesDefaultKicker = "AI 纪要 · 自动生成";
    public const string TimelineKicker = "按时间分段 · 点击轨道跳到对应画面";
    public const string TimelineDegradedKicker = "没有可用的时间基准 · 各路画面各自播放";
    public const string TranscriptKicker = "逐句转写 · 点击跳到对应画面";
    public const string TranscriptEmptyKicker = "逐字稿 · 暂无";
    public const string InfoKicker = "课程与录制概览";
    public const string TranscriptEmpty = "这节课没有可用的逐字稿。";
    public const string DegradedNotice = "这节课没有可用的时间基准(没有进房记录也没有投屏帧清单),各路画面各自独立播放、不共用一根时间轴。";
    public const string NoScreenTitle = "这节课没有投屏画面";
    public const string NoScreenHint = "主持人没有共享屏幕;主持人/参会者摄像头在右下角浮窗。";
    public const string NoRecordingTitle = "这节课还没有可回放的录制";
    public const string NoRecordingHint = "录制文件还没生成或已清理。";

    /// <summary>纪要生成中时的轮询间隔(秒)。</summary>
    public const int MinutesPollSeconds = 30;

    // 纪要

    public static ReplayMinutesView MinutesView(ReplayPayload payload)
        => MinutesView(payload?.Minutes, payload?.MinutesStatus ?? "");

    /// <summary>
    /// 纪要面板的状态:有正文即就绪,否则按服务端给的状态显示生成中/失败/跳过/暂无。
    /// </summary>
    public static ReplayMinutesView MinutesView(ReplayMinutes minutes, string rawStatus)
    {
        // Body text wins over status, so a generated body shows Ready even if the status string
        // still says pending.
        if (minutes is not null && minutes.ContentMd.Trim().Length > 0)
        {
            var when = minutes.GeneratedAtText.Trim();
            // A blank or literal "-" timestamp falls back to the default kicker; e.g.
            // GeneratedAtText " 10:30 " is trimmed and gives "AI 纪要 · 10:30 生成".
            var kicker = when.Length > 0 && when != "-" ? $"AI 纪要 · {when} 生成" : MinutesDefaultKicker;
            return new ReplayMinutesView { State = ReplayMinutesState.Ready, Kicker = kicker };
        }
        // Matching is trimmed and case-insensitive, so " Pending " counts as pending; a null
        // status becomes empty and ends in the None state.
        var status = (rawStatus ?? "").Trim().ToLowerInvariant();
        if (status is "pending" or "generating")
            return new ReplayMinutesView
            {
                State = ReplayMinutesState.Pending,
                Kicker = "AI 纪要 · 生成中",
                Message = "AI 纪要正在生成中，请稍候。",
            };
        if (status == "failed")
            return new ReplayMinutesView
            {
                State = ReplayMinutesState.Failed,
                Kicker = "AI 纪要 · 生成失败",
                Message = "AI 纪要生成失败，请稍后重试；多次失败请联系课程管理员重新生成。",
            };
        if (status == "skipped")
            return new ReplayMinutesView
            {
                State = ReplayMinutesState.Skipped,
                Kicker = "AI 纪要 · 暂无",
                Message = "这节课没有可用的转写内容，无法生成 AI 纪要。",
            };
        // Every status not matched above, including empty, lands here.
        return new ReplayMinutesView { State = ReplayMinutesState.None, Kicker = "AI 纪要 · 暂无", Message = "这节课暂无 AI 纪要。" };
    }

    /// <summary>
    /// Zero or negative counts use the empty kicker; e.g. 12 gives "逐字稿 · 12 句 · 点击跳到对应画面".
    /// </summary>
    public static string TranscriptKickerFor(int count)
        => count <= 0 ? TranscriptEmptyKicker : $"逐字稿 · {count} 句 · 点击跳到对应画面";

    // 课程信息

    public static List<ReplayInfoRow> InfoRows(ReplayPayload payload, long totalMs)
    {
        // A null payload becomes an empty one, so all seven rows still render, mostly as dashes.
        payload ??= new ReplayPayload();
        // The segment count sums segments across all tiles; e.g. tiles with 2 and 3 segments show
        // "5 段".
        var seats = 0;
        foreach (var tile in payload.Tiles)
            seats += tile.Segments.Count;
        var timeline = payload.Timeline;
        return new List<ReplayInfoRow>
        {
            new("课程名称", FirstNonEmpty(payload.RoomName, payload.SkuName)),
            new("房间号", FirstNonEmpty(payload.RoomId)),
            new("课次", FirstNonEmpty(payload.LessonId)),
            new("时间轴", timeline is null ? "没有可用的时间基准，各路独立播放" : "零时刻 = " + FormatUnixMs(timeline.ZeroAtMs)),
            new("总时长", ReplayTimelineLogic.FmtClock(totalMs)),
            new("录制段", seats + " 段"),
            new("链接有效期", payload.TokenExp > 0 ? FormatUnixSeconds(payload.TokenExp) : "—"),
        };
    }

    /// <summary>Unix 毫秒 → 本地时刻。</summary>
    public static string FormatUnixMs(long ms)
    {
        // Zero and negative values mean no time. Out-of-range values make FromUnixTimeMilliseconds
        // throw, and that exception is caught below.
        if (ms <= 0) return "—";
        try
        {
            var local = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
            // Invariant culture keeps the "/" and ":" separators fixed instead of taking them from
            // the user's locale.
            return local.ToString("yyyy/M/d HH:mm:ss", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "—";
        }
    }

    /// <summary>
    /// Token expiry arrives in seconds and reuses the millisecond formatter, so zero or negative
    /// input still yields a dash.
    /// </summary>
    public static string FormatUnixSeconds(long seconds) => FormatUnixMs(seconds * 1000);

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or a dash when every
    /// argument is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return "—";
    }
}
