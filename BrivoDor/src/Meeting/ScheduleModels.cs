/*
 * Defines the immutable records that one schedule fetch produces. ScheduleRow holds a parsed item
 * and derives from it the kind checks, whether the row can be dialled, and the third-line text.
 * ScheduleResult pairs the sorted rows with the class-side status.
 */
using System.Collections.Generic;

namespace BrivoDor.Meeting;

/// <summary>
/// /api/portal/schedule 的一行：会议（恒为本人主持）或课程（本人参与）。
/// 服务端一次返回今天 + 明天两天"今天需要我关注"的并集；按钮的显示规则落在 <see cref="IsMeeting"/>
/// 一个字段上（见你传 meeting/class 处的硬规则）。
/// </summary>
public sealed record ScheduleRow(
    string Kind,
    string Id,
    string Title,
    long StartTs,
    long EndTs,
    bool Live,
    string Status,
    string RoomNo,
    string JoinUrl,
    string HostName,
    string ParticipantName,
    string Role)
{
    /// <summary>你传 kind=meeting 就显示"拨打会议"，kind=class 就不显示（2026-05-23 硬规则）。</summary>
    public bool IsMeeting => Kind == ScheduleMapper.KindMeeting;

    public bool IsClass => Kind == ScheduleMapper.KindClass;

    /// <summary>纯数字会议号（课程恒空）。</summary>
    public string MeetingNo => RoomNo;

    /// <summary>行点击是否可拨打：必须是合法会议号，课程一律不可点。</summary>
    public bool Clickable => RoomNo.Length > 0;

    /// <summary>
    /// 第三行文案：会议显示会议号（与头部完全一致的格式化）；课程显示身份与姓名
    /// （课程老师是对端，HOST 行显示学生姓名，反过来亦然）。
    /// </summary>
    public string Detail
    {
        get
        {
            if (IsMeeting) return MeetingLink.FormatRoomNo(RoomNo);
            // Any row that is not a meeting lands here. Role "host" (case ignored) prefers
            // ParticipantName and any other role prefers HostName, each falling back to the other.
            // So Role "HOST" with an empty ParticipantName and HostName "T" shows "T".
            var mine = string.Equals(Role, ScheduleMapper.RoleHost, System.StringComparison.OrdinalIgnoreCase);
            return mine ? (ParticipantName.Length > 0 ? ParticipantName : HostName)
                        : (HostName.Length > 0 ? HostName : ParticipantName);
        }
    }
}

/// <summary>一次拉取的结果：行集 + 课程侧状态（教育后端 5xx/超时时仍返回会议，见 classStatus）。</summary>
public sealed record ScheduleResult(IReadOnlyList<ScheduleRow> Items, string ClassStatus)
{
    /// <summary>
    /// The comparison ignores case, so "UNAVAILABLE" also counts; Parse turns a missing or empty
    /// status into "ok".
    /// </summary>
    public bool ClassUnavailable => string.Equals(ClassStatus, "unavailable", System.StringComparison.OrdinalIgnoreCase);
}
