/*
 * Plain data holders for replay list, player, timeline, transcript and minutes responses. Small
 * helpers decide playability, polling, status chip text and share text. Playability rolls up: a
 * variant needs Finalized and a ViewUrl, a tile is playable by count or by any playable segment,
 * and a payload is playable when any tile is.
 */
using System.Text.Json;

namespace BrivoDor;

/// <summary>一份录像。</summary>
public sealed class ReplayVariant
{
    public string Kind = "";
    public string? Variant;
    public string Label = "";
    public string ViewUrl = "";
    public long Size;
    public bool Finalized;
    public bool Ready;
    public int Events;
    public string UploadState = "";
    public string UrlSource = "relay";
    public long? RecStartMs;
    public long ExpectedSize;
    public int Progress;
    public long DurationMs;
    /// <summary>
    /// Playability requires both finalization and a non-empty ViewUrl; Ready plays no part.
    /// </summary>
    public bool Playable => Finalized && ViewUrl.Length > 0;
}

public sealed class ReplaySegment
{
    public string Key = "";
    public string Participant = "";
    public string SessionId = "";
    public long? StartMs;
    public long? EndMs;
    public long? OffsetMs;
    public long? RecStartMs;
    public string Source = "";
    public long MtimeMs;
    public bool Playable;
    public bool AudioOnly;
    public string Primary = "";        // 角色首选变体 id
    public List<ReplayVariant> Variants = new();
    /// <summary>
    /// Each access builds a new filtered list.
    /// </summary>
    public List<ReplayVariant> PlayableVariants => Variants.FindAll(v => v.Playable);
}

public sealed class ReplayTile
{
    public string Role = "";
    public string Label = "";
    public List<ReplaySegment> Segments = new();
    public int PlayableCount;
    /// <summary>
    /// True when PlayableCount is positive even if no segment is marked playable, and also true in
    /// the reverse case.
    /// </summary>
    public bool Playable => PlayableCount > 0 || Segments.Exists(s => s.Playable);
}

public sealed class ReplayPresence
{
    public string Participant = "";
    public string Role = "";
    public string RoleLabel = "";
    public int Uid;
    public long JoinMs;
    public long LeaveMs;
    public bool Open;
}

public sealed class ReplayScreenSpan
{
    public long StartMs;
    public long EndMs;
    public string SessionId = "";
    public string Source = "";
}

public sealed class ReplayMinutes
{
    public string ContentMd = "";
    public string GeneratedAtText = "";
    public string Model = "";
}

/// <summary>
/// 纪要刷新接口的响应。
/// </summary>
public sealed class ReplayMinutesRefresh
{
    public string RoomId = "";
    /// <summary>none | pending | generating | ready | failed</summary>
    public string MinutesStatus = "none";
    public ReplayMinutes? Minutes;

    /// <summary>
    /// Only pending and generating ask for another poll; none, ready, failed and any unknown status
    /// stop it.
    /// </summary>
    public bool ShouldPoll => MinutesStatus == "pending"
        || MinutesStatus == "generating";
}

/// <summary>回放字幕单条。</summary>
public sealed class ReplayTranscriptLine
{
    public long At;           // 墙钟 ms
    public string AtText = "";
    public long? OffsetMs;    // 相对 zeroAtMs
    public string Role = "";
    public string Name = "";
    public string Text = "";
    public string MsgId = "";
}

public sealed class ReplayTranscript
{
    public List<ReplayTranscriptLine> Lines = new();
    public string RoomId = "";
    public int Count;
    public int Chars;
}

public sealed class ReplayTimeline
{
    public int Version;
    public long ZeroAtMs;
    public long? DurationMs;
    public string ZeroSource = "";
    public long MinOffsetMs;
    public List<ReplayPresence> Presence = new();
    public List<ReplayScreenSpan> ScreenSessions = new();
    public List<string> Warnings = new();
}

public sealed class ReplayPayload
{
    public string RoomId = "";
    public string LessonId = "";
    public string SkuName = "";
    public string RoomName = "";
    public List<ReplayTile> Tiles = new();
    public ReplayTimeline? Timeline;
    public string MinutesStatus = "none";
    public ReplayMinutes? Minutes;
    public ReplayTranscript Transcript = new();
    public string ReplayUrl = "";
    public string ShareText = "";
    public long TokenExp;
    public bool Playable => Tiles.Exists(t => t.Playable);
    /// <summary>
    /// Returns the first tile whose Role matches exactly, or null.
    /// </summary>
    public ReplayTile? Tile(string role) => Tiles.Find(t => t.Role == role);
}

/// <summary>回放状态标签字典(时间线节点/Tile 芯片等复用)。</summary>
public static class ReplayStatusChip
{
    /// <summary>
    /// Any status not listed, including "error", which is ReplayAvailability's default, falls to
    /// the catch-all label.
    /// </summary>
    public static string Text(string status) => status switch
    {
        "ok" => "可回放",
        "pending" => "处理中",
        "upcoming" => "待上课",
        "checking" => "检查中",
        "none" => "已清理",
        "missed" => "未上课",
        "denied" => "无权限",
        _ => "暂不可用",
    };

    /// <summary>
    /// There are three styles: ok maps to live, the in-progress states map to default, and every
    /// other status, known or not, maps to done.
    /// </summary>
    public static string Style(string status) => status switch
    {
        "ok" => "live",
        "pending"
            or "upcoming"
            or "checking" => "default",
        _ => "done",
    };
}

/// <summary>回放分享文案:规范文案 = 回放标题 · 课程回放 + 换行 + 服务端播放页 URL,服务端 shareText 优先。</summary>
public static class ReplayShareText
{
    private const string FallbackTitle = "课程回放";

    /// <summary>服务端 shareText 非空白时用它(服务端拥有文案规则),否则回落到本地构建。</summary>
    public static string PreferServer(string? serverText, string title, string url)
    {
        var built = Build(title, url);
        if (built.Length == 0) return "";
        return string.IsNullOrWhiteSpace(serverText) ? built : serverText!;
    }

    public static string PreferServerOrUrl(string? serverText, string url)
    {
        // Unlike PreferServer, this checks no scheme: blank server text returns the url as given,
        // or "" when it is null.
        return string.IsNullOrWhiteSpace(serverText) ? url ?? "" : serverText!;
    }

    /// <summary>构建分享文案;非 http(s) URL 返回空串,调用方不复制、不提示。</summary>
    public static string Build(string? title, string? url)
    {
        // The url is trimmed before the case-insensitive scheme check, so surrounding spaces are
        // tolerated. A blank title becomes FallbackTitle before the suffix, a newline and the url
        // are appended.
        var u = (url ?? "").Trim();
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "";
        var t = (title ?? "").Trim();
        if (t.Length == 0) t = FallbackTitle;
        return t + " · 课程回放\n" + u;
    }
}

/// <summary>可回放列表项。</summary>
public sealed class ReplayAvailability
{
    public string RoomId = "";
    public string LessonId = "";
    /// <summary>
    /// Status starts as "error", so Ok stays false until a status is set.
    /// </summary>
    public string Status = "error";
    public string Message = "";
    public int PlayableTiles;
    public long? DurationMs;

    public int Score;
    public string ScoreText = "";
    public List<string> RatingTags = new();
    public string RatingComment = "";
    public int Uid;
    public long LastJoinAt;
    public long StartAt;
    public long EndAt;
    public string HostName = "";
    public string SkuName = "";
    public string Role = "";
    public bool? CanRate;
    public bool CanHide;

    public string UserId = "";
    public string ReplayUrl = "";
    public string ShareText = "";
    public string ReplaySource = "";
    public string ConferenceNo = "";
    public bool Ok => Status == "ok";

    /// <summary>
    /// Rated is true only for scores 1 through 3; 0 or anything above 3 counts as unrated.
    /// </summary>
    public bool Rated
    {
        get
        {
            var score = Score;
            return score is >= 1 and <= 3;
        }
    }
}
