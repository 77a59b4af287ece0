using System.Text.Json;
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// 一个参会人。role 纯字符串透传("host"/"member"/"guest_video"/"guest_audio"/…)。
/// </summary>
public sealed record MeetingParticipant(
    uint Uid,
    string Name,
    string Role,
    bool Muted,
    bool Camera,
    bool Screen,
    bool IsGuest)
{
    /// <summary>role 为 "host"(不区分大小写)时是主持人。</summary>
    public bool IsHost => string.Equals(Role, "host", StringComparison.OrdinalIgnoreCase);

    /// <summary>名字缺了兜底叫"参会人"。</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : "参会人";
}
