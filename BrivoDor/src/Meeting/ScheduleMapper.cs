/*
 * Turns the schedule endpoint's JSON into a sorted ScheduleResult and builds the local
 * today-plus-tomorrow window sent with the request. Parse walks the items array and reads each
 * field through helpers that fall back on missing or mistyped values. It skips entries it cannot
 * place, recovers or blanks the room number, then sorts the rows. Nothing is kept between calls,
 * so each call is independent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoDor.Meeting;

/// <summary>
/// 把 /api/portal/schedule 的 JSON 收成 <see cref="ScheduleRow"/> 有序列表。
/// 刻意不依赖 UI/网络，供单测与发布自测直接调用。
/// </summary>
public static class ScheduleMapper
{
    public const string KindMeeting = "meeting";
    public const string KindClass = "class";
    public const string RoleHost = "HOST";

    /// <summary>本地日窗口（本机时区今天 00:00 → 后天 00:00）换成服务端要的秒级区间。</summary>
    public static (long startTs, long endTs) LocalDayWindow(DateTime now)
    {
        // Midnight today to midnight after tomorrow covers today and tomorrow. DateTimeOffset
        // applies the local offset for a local or unspecified now, so days with a daylight-saving
        // change still map to the right instants.
        var today = now.Date;
        return (ToUnixSeconds(today), ToUnixSeconds(today.AddDays(2)));
    }

    public static ScheduleResult Parse(JsonElement data)
    {
        var rows = new List<ScheduleRow>();
        if (data.ValueKind != JsonValueKind.Object) return new ScheduleResult(rows, "ok");
        var classStatus = ReadString(data, "classStatus", "ok");
        // An explicit empty classStatus gets past ReadString's fallback, so it is normalised to
        // "ok" here.
        if (classStatus.Length == 0) classStatus = "ok";
        if (!data.TryGetProperty("items", out var list) || list.ValueKind != JsonValueKind.Array) return new ScheduleResult(rows, classStatus);

        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var kind = ReadString(item, "kind");
            // 不认识的 kind 直接跳过（防止服务端后续加新种类时客户端展示错乱）
            if (kind != KindMeeting && kind != KindClass) continue;
            var startTs = ReadLong(item, "startTs");
            // A missing or unparsable startTs reads as 0, so such rows are dropped rather than
            // sorted to the top.
            if (startTs <= 0) continue;

            // roomNo：只有合法会议号才保留；为空时尝试从 joinUrl "/m/{roomNo}" 反取
            var roomNo = ReadString(item, "roomNo").Trim();
            if (roomNo.Length == 0)
            {
                var joinUrl = ReadString(item, "joinUrl").Trim();
                // For example, joinUrl "/m/123/" yields "123"; IsMeetingNo below still decides
                // whether it is kept.
                if (joinUrl.StartsWith("/m/", StringComparison.Ordinal)) roomNo = joinUrl.Substring(3).Trim('/');
            }
            // A rejected number becomes empty, which is what turns ScheduleRow.Clickable off.
            if (!MeetingLink.IsMeetingNo(roomNo)) roomNo = "";

            var title = ReadString(item, "title").Trim();
            if (title.Length == 0) title = kind == KindMeeting ? "会议" : "课程";

            // JoinUrl is stored raw and untrimmed, apart from the validated RoomNo.
            rows.Add(new ScheduleRow(
                kind,
                ReadString(item, "id"),
                title,
                startTs,
                ReadLong(item, "endTs"),
                ReadBool(item, "live"),
                ReadString(item, "status"),
                roomNo,
                ReadString(item, "joinUrl"),
                ReadString(item, "hostName"),
                ReadString(item, "participantName"),
                ReadString(item, "role")));
        }

        // 按 startTs 升序；同一个时间点上会议排在课程前面（学生手机码这种场景下"拨会议"是主动作，更需要看见）
        rows.Sort((a, b) =>
        {
            var byTime = a.StartTs.CompareTo(b.StartTs);
            if (byTime != 0) return byTime;
            // Equal start times put meetings (0) before classes (1), then order by ordinal Id.
            // Rows with distinct Ids therefore get one order whatever order the server sent.
            var byKind = (a.IsMeeting ? 0 : 1).CompareTo(b.IsMeeting ? 0 : 1);
            return byKind != 0 ? byKind : string.CompareOrdinal(a.Id, b.Id);
        });
        return new ScheduleResult(rows, classStatus);
    }

    private static long ToUnixSeconds(DateTime local) =>
        new DateTimeOffset(local).ToUnixTimeSeconds();

    private static string ReadString(JsonElement element, string name, string fallback = "")
    {
        if (!element.TryGetProperty(name, out var value)) return fallback;
        // Numbers come back as their raw JSON text, so id 42 reads as "42"; null, booleans,
        // objects and arrays give the fallback.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.GetRawText(),
            _ => fallback,
        };
    }

    private static long ReadLong(JsonElement element, string name, long fallback = 0)
    {
        if (!element.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        // A fractional number fails TryGetInt64 and falls through, while numeric strings such as
        // "12" still parse.
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed)) return parsed;
        return fallback;
    }

    private static bool ReadBool(JsonElement element, string name, bool fallback = false)
    {
        if (!element.TryGetProperty(name, out var value)) return fallback;
        // Numbers within Int32 are true when non-zero. Strings go through bool.TryParse, so "true"
        // parses but "1" gives the fallback.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var n) ? n != 0 : fallback,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var parsed) ? parsed : fallback,
            _ => fallback,
        };
    }
}
