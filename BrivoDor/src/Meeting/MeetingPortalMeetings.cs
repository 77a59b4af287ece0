/*
 * Turns a meetings JSON object into cleaned PortalMeeting records and supplies the texts and flags
 * the meeting list shows. Parse reads one named array and skips entries that are not objects or
 * whose trimmed meetingNo fails MeetingLink.IsMeetingNo. It reads each field through GetString and
 * GetLong, so string, number or missing values all give a usable default. The record's computed
 * properties call back into this class's status helpers, which keeps status matching (trimmed,
 * case-insensitive) in one place. ParseSegment, Select and EmptyText map a segment to its list and
 * empty-state text, and anything unrecognised falls back to Upcoming.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoDor.Meeting;

/// <summary>与 Worker GET /api/meetings 一致的一场会议条目。</summary>
public sealed record PortalMeeting(
    string MeetingNo,
    string RoomNo,
    string Title,
    string Status,
    long ScheduledStart,
    long StartedAt,
    long EndedAt,
    string HostName,
    int ParticipantCount,
    string ReplayUrl)
{
    /// <summary>长房间号优先；短号兜底。</summary>
    public string DisplayNo => string.IsNullOrWhiteSpace(RoomNo) ? MeetingNo : RoomNo;

    /// <summary>列表展示用的时间戳：预约时间优先，其次开始时间，最后结束时间。</summary>
    public long DisplayTs =>
        ScheduledStart > 0 ? ScheduledStart :
        StartedAt > 0 ? StartedAt :
        EndedAt;

    /// <summary>
    /// Null, empty or whitespace-only titles fall back to the generic label, so a card never shows
    /// a blank heading.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            var t = (Title ?? "").Trim();
            return t.Length > 0 ? t : "视频会议";
        }
    }

    /// <summary>
    /// The record stores no style of its own; it maps its status to "live", "done" or "default" on
    /// each read.
    /// </summary>
    public string ChipStyle => MeetingPortalMeetings.ChipStyle(Status);

    /// <summary>scheduled/active 可加入（与 iPad MeetingCard 一致）。</summary>
    public bool CanOpenMeeting => MeetingPortalMeetings.IsJoinable(Status);

    /// <summary>已结束且有录播链接时可看回放。</summary>
    public bool CanOpenReplay =>
        MeetingPortalMeetings.IsEnded(Status) && !string.IsNullOrWhiteSpace(ReplayUrl);

    /// <summary>卡片是否可点开（进入会议或回放）。</summary>
    public bool CanOpen => CanOpenMeeting || CanOpenReplay;
}

/// <summary>与 iPad IOSWebMeetingPortalSheet 同源的会议列表清洗与展示辅助。</summary>
public static class MeetingPortalMeetings
{
    public const string LoadingText = "正在加载…";
    public const string FailedText = "会议列表暂时加载不到，请稍后重试";
    public const string LoggedOutText = "登录后可查看会议";

    public const string UpcomingEmptyText = "暂时没有预约中的会议。";
    public const string HostedEmptyText = "你还没有发起过会议。";
    public const string JoinedEmptyText = "你参与过的会议会显示在这里。";

    /// <summary>
    /// Returns an empty list, not null, when data is not an object or has no array under key, so
    /// callers can bind the result directly. Entries keep the server's order; unlike the replay
    /// parser, this method does not sort or remove duplicates.
    /// </summary>
    public static IReadOnlyList<PortalMeeting> Parse(JsonElement data, string key)
    {
        var list = new List<PortalMeeting>();
        if (data.ValueKind != JsonValueKind.Object) return list;
        if (!data.TryGetProperty(key, out var meetings) || meetings.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var item in meetings.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var no = GetString(item, "meetingNo").Trim();
            if (!MeetingLink.IsMeetingNo(no)) continue;
            // Title is stored untrimmed because DisplayTitle trims it when shown. participantCount
            // is clamped into int range, so -3 becomes 0 and an oversized value becomes
            // int.MaxValue instead of wrapping on the cast.
            list.Add(new PortalMeeting(
                no,
                GetString(item, "roomNo").Trim(),
                GetString(item, "title"),
                GetString(item, "status").Trim(),
                GetLong(item, "scheduledStart"),
                GetLong(item, "startedAt"),
                GetLong(item, "endedAt"),
                GetString(item, "hostName").Trim(),
                (int)Math.Clamp(GetLong(item, "participantCount"), 0, int.MaxValue),
                GetString(item, "replayUrl").Trim()));
        }

        return list;
    }

    /// <summary>
    /// The input is trimmed and lower-cased first, so " Hosted " maps to Hosted, while null, empty
    /// or unknown text selects Upcoming.
    /// </summary>
    public static MeetingSegment ParseSegment(string? segment)
        => (segment ?? "").Trim().ToLowerInvariant() switch
        {
            "hosted" => MeetingSegment.Hosted,
            "joined" => MeetingSegment.Joined,
            _ => MeetingSegment.Upcoming,
        };

    /// <summary>
    /// A null list for the chosen segment is replaced by an empty array, so the caller never
    /// receives null.
    /// </summary>
    public static IReadOnlyList<PortalMeeting> Select(
        MeetingSegment segment,
        IReadOnlyList<PortalMeeting> upcoming,
        IReadOnlyList<PortalMeeting> hosted,
        IReadOnlyList<PortalMeeting> joined)
        => segment switch
        {
            MeetingSegment.Hosted => hosted ?? Array.Empty<PortalMeeting>(),
            MeetingSegment.Joined => joined ?? Array.Empty<PortalMeeting>(),
            _ => upcoming ?? Array.Empty<PortalMeeting>(),
        };

    public static string Subtitle(int upcoming, int hosted, int joined)
        => $"预约中 {upcoming} 场 · 我主持的 {hosted} 场 · 我参与过的 {joined} 场";

    public static string EmptyText(MeetingSegment segment)
        => segment switch
        {
            MeetingSegment.Hosted => HostedEmptyText,
            MeetingSegment.Joined => JoinedEmptyText,
            _ => UpcomingEmptyText,
        };

    /// <summary>
    /// Known statuses map to labels regardless of case or surrounding spaces. An unknown status is
    /// returned trimmed but with its original casing, so " Paused " gives "Paused".
    /// </summary>
    public static string StatusText(string? status)
    {
        var raw = (status ?? "").Trim();
        return raw.ToLowerInvariant() switch
        {
            "scheduled" => "预约中",
            "active" => "进行中",
            "ended" => "已结束",
            "cancelled" => "已取消",
            _ => raw,
        };
    }

    public static string ChipStyle(string? status)
        => (status ?? "").Trim().ToLowerInvariant() switch
        {
            "active" => "live",
            "ended" or "cancelled" => "done",
            _ => "default",
        };

    /// <summary>可加入的会议状态（scheduled/active）。</summary>
    public static bool IsJoinable(string? status)
    {
        // Only scheduled and active count as joinable; ended, cancelled and unknown values do not.
        var s = (status ?? "").Trim().ToLowerInvariant();
        return s == "scheduled" || s == "active";
    }

    /// <summary>已结束（有录播入口）。</summary>
    public static bool IsEnded(string? status)
        => string.Equals((status ?? "").Trim(), "ended", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A number is returned as its raw JSON text, so a numeric meetingNo such as 12345 still
    /// reaches the IsMeetingNo check as "12345". A missing key, null, boolean, object or array
    /// gives "".
    /// </summary>
    private static string GetString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };
    }

    /// <summary>
    /// A string value is parsed with long.TryParse, so "1700" gives 1700 while "1.5" or "abc" give
    /// 0. A number that does not fit Int64 exactly goes through double and is truncated, so 12.9
    /// gives 12. Every other kind returns 0, which DisplayTs skips over because it only accepts
    /// values above zero.
    /// </summary>
    private static long GetLong(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var text))
        {
            return text;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            if (value.TryGetInt64(out var number)) return number;
            if (value.TryGetDouble(out var floating) && floating >= long.MinValue && floating <= long.MaxValue)
            {
                return (long)floating;
            }
        }
        return 0;
    }
}
