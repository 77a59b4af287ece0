/*
 * Carries a meeting-service error with its numeric code; the message-only constructor sets Code to
 * -1.
 */
namespace BrivoDor.Meeting;

/// <summary>会议 API 的服务端契约错误（429 额度耗尽/409 会议占用/465 会员过期...）。</summary>
public sealed class MeetingApiException(int code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public MeetingApiException(string message, Exception? inner = null) : this(-1, message, inner) { }

    public int Code { get; } = code;
}
