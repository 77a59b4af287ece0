/*
 * Turns the "replays" array of a server JSON object into at most MaxItems PortalReplay entries,
 * newest first, and builds each entry's link and the empty-state text. Parse keeps only objects
 * whose meetingNo passes MeetingLink.IsMeetingNo and whose status is either ended or blank. It
 * keeps the first entry for each meeting number and reads fields with the same lenient readers as
 * the meeting list, plus a boolean reader. ReplayUrl prefers the entry's own link resolved against
 * the base URL, and otherwise builds one from the meeting number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using static System.StringComparison;

namespace BrivoDor.Meeting;

/// <summary>拉取"会议回放"清洗——拿不到就是空，UI 据此显示空态。</summary>
public static class MeetingPortalReplays
{
    /// <summary>回放列表最多保留的条数。</summary>
    public const int MaxItems = 60;

    /// <summary>只收录已结束（或未标状态）的会，按会议号去重，按时间倒序。</summary>
    public static IReadOnlyList<PortalReplay> Parse(JsonElement data)
    {
        var list = new List<PortalReplay>();
        if (data.ValueKind != JsonValueKind.Object) return list;
        if (!data.TryGetProperty("replays", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        // The comparison is ordinal, so numbers that differ only in case count as distinct.
        // Duplicates are removed before sorting, so when a number repeats, the earliest entry in
        // the server's array wins, not the newest one.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var no = GetString(item, "meetingNo").Trim();
            if (!MeetingLink.IsMeetingNo(no)) continue;
            var status = GetString(item, "status").Trim();
            // 未标 status 的条目按已结束处理
            if (status.Length > 0 && !status.Equals("ended", OrdinalIgnoreCase)) continue;
            if (!seen.Add(no)) continue;
            // The timestamps go in as endedAt, startedAt, scheduledStart, which is a different
            // order from PortalMeeting. recordingCount is clamped into int range in the same way
            // as participantCount.
            list.Add(new PortalReplay(
                no,
                GetString(item, "roomNo").Trim(),
                GetString(item, "title"),
                status,
                GetLong(item, "endedAt"),
                GetLong(item, "startedAt"),
                GetLong(item, "scheduledStart"),
                (int)Math.Clamp(GetLong(item, "recordingCount"), 0, int.MaxValue),
                GetLong(item, "recordingDurationMs"),
                GetBool(item, "recordingHasVideo"),
                GetString(item, "replayUrl").Trim())
            {
                ReplayCoverUrl = GetString(item, "replayCoverUrl").Trim(),
                ShareText = GetString(item, "shareText"),
                HostName = GetString(item, "hostName").Trim(),
                ParticipantCount = (int)Math.Clamp(GetLong(item, "participantCount"), 0, int.MaxValue),
            });
        }

        // Sorting comes after filtering and removing duplicates, and Take keeps the newest 60.
        // OrderByDescending is stable, so entries with equal DisplayTs keep the server's order.
        return list.OrderByDescending(r => r.DisplayTs).Take(MaxItems).ToList();
    }

    /// <summary>
    /// Returns "" for a null replay. Otherwise it tries the resolved direct link first. If that is
    /// empty, it removes trailing slashes from baseUrl so the path never contains "//", then builds
    /// the link from the meeting number. It returns "" when the base is blank or the number is
    /// invalid.
    /// </summary>
    public static string ReplayUrl(PortalReplay? replay, string? baseUrl)
    {
        if (replay == null) return "";
        var direct = MeetingLink.ResolveReplayUrl(replay.ReplayUrl, baseUrl);
        if (direct.Length > 0) return direct;
        var no = (replay.MeetingNo ?? "").Trim();
        var root = (baseUrl ?? "").Trim().TrimEnd('/');
        return MeetingLink.IsMeetingNo(no) && root.Length > 0 ? root + "/m/" + no + "/replay" : "";
    }

    /// <summary>
    /// Any state other than Loading, LoggedOut or Failed gets the plain "no replays yet" text.
    /// </summary>
    public static string EmptyText(MeetingReplayLoadState state)
        => state switch
        {
            MeetingReplayLoadState.Loading => "正在加载会议回放…",
            MeetingReplayLoadState.LoggedOut => "登录后可查看会议回放",
            MeetingReplayLoadState.Failed => "会议回放暂时加载不到，点上方刷新重试",
            _ => "还没有会议回放",
        };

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

    /// <summary>
    /// Accepts JSON booleans, integers (any nonzero value is true, so 2 counts) and strings that
    /// bool.TryParse accepts, such as "true" or "True". A fractional number such as 1.5 fails
    /// TryGetInt64 and gives false, as does every other kind.
    /// </summary>
    private static bool GetBool(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value)) return false;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt64(out var n) && n != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var b) && b,
            _ => false
        };
    }
}
