/*
 * Decides whether a browser window belongs to this meeting: its title must contain the meeting
 * title, or a fallback word when that is blank, plus a fixed suffix.
 */
namespace BrivoDor.Meeting;

/// <summary>
/// 会议共享前置校验。
/// </summary>
public static class MeetingShareGuard
{
    /// <summary>
    /// 浏览器窗口的会议会话判定:窗口标题须包含会议标题加固定后缀才算本会议页面;
    /// 会议标题缺失时用"会议"兜底。
    /// </summary>
    public static bool IsOwnMeetingWebPage(string windowTitle, string meetingTitle)
    {
        if (string.IsNullOrWhiteSpace(windowTitle)) return false;
        var title = string.IsNullOrWhiteSpace(meetingTitle) ? "会议" : meetingTitle;
        // Ordinal, case-sensitive substring match.
        return windowTitle.Contains(title + " · 小统智学会议", StringComparison.Ordinal);
    }
}
