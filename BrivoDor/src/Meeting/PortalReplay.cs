/*
 * Describes one finished meeting's replay recording in the portal list and derives the number,
 * timestamp and title shown for it.
 */
namespace BrivoDor.Meeting;

/// <summary>
/// 一条会议回看：结束后留在门户里的录像。
/// </summary>
public sealed record PortalReplay(
    string MeetingNo,
    string RoomNo,
    string Title,
    string Status,
    long EndedAt,
    long StartedAt,
    long ScheduledStart,
    int RecordingCount,
    long RecordingDurationMs,
    bool RecordingHasVideo,
    string ReplayUrl)
{
    public string ReplayCoverUrl { get; init; } = "";
    public string ShareText { get; init; } = "";
    public string HostName { get; init; } = "";
    public int ParticipantCount { get; init; }

    /// <summary>用户看到的会议号（房间号优先）。</summary>
    public string DisplayNo => string.IsNullOrWhiteSpace(RoomNo) ? MeetingNo : RoomNo;

    /// <summary>列表排序/时间显示用（结束时间优先，其次开始，再次预定）。</summary>
    public long DisplayTs => EndedAt > 0 ? EndedAt : (StartedAt > 0 ? StartedAt : ScheduledStart);

    /// <summary>
    /// A blank or null title becomes "会议 " followed by the formatted display number, or just "会议"
    /// when formatting yields an empty string.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            var t = (Title ?? "").Trim();
            if (t.Length > 0) return t;
            var no = MeetingLink.FormatRoomNo(DisplayNo);
            return no.Length > 0 ? "会议 " + no : "会议";
        }
    }
}
