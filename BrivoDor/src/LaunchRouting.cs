/*
 * Maps the state of the already-running instance and the kind of second launch to a single action.
 * When the old instance is shutting down, every request gets ReportShuttingDown. Otherwise a plain
 * launch brings the window forward, class-code and meeting links go into the existing UI, and a
 * replay link goes to the browser.
 */
namespace BrivoDor;

/// <summary>
/// 二次启动的分支判定(单一实例接活)。
///
/// 普通第二次启动把已有界面叫到前台;带深链的启动交给已有 UI 自己处理。
/// 旧实例正在退出时不再向它投递任何东西。
/// </summary>
public static class LaunchRouting
{
    public enum Request
    {
        /// <summary>没带深链的普通启动</summary>
        Plain,
        /// <summary>带 shortCode:交给正在运行的实例去加课</summary>
        DeepLink,
        /// <summary>带预约会议号链:唤起并进会场</summary>
        MeetingDeepLink,
        /// <summary>课堂回放链接:交浏览器播放</summary>
        ReplayDeepLink
    }

    public enum UiState
    {
        /// <summary>界面在:老实例已经能向用户说话</summary>
        Ui,
        /// <summary>
        /// 老实例正在退出,不能再向它投递任何东西。
        /// </summary>
        ShuttingDown,
    }

    public enum Action
    {
        /// <summary>把已有界面叫出来</summary>
        BringExistingUiToFront,
        /// <summary>把深链投进已有 UI 的加课通道</summary>
        JoinInExistingUi,
        /// <summary>预约链:把会议号投进已有 UI 并进会场</summary>
        OpenMeetingInExistingUi,
        /// <summary>回放链:交默认浏览器打开回放页</summary>
        OpenReplayInBrowser,
        /// <summary>旧实例正在退:不向它投递</summary>
        ReportShuttingDown,
    }

    /// <summary>
    /// State is checked first, so the request is never looked at while shutting down. An undefined
    /// enum value, such as a cast integer, throws ArgumentOutOfRangeException naming the offending
    /// parameter.
    /// </summary>
    public static Action Decide(UiState state, Request request) => state switch
    {
        UiState.Ui => request switch
        {
            Request.DeepLink => Action.JoinInExistingUi,
            Request.Plain => Action.BringExistingUiToFront,
            Request.MeetingDeepLink => Action.OpenMeetingInExistingUi,
            Request.ReplayDeepLink => Action.OpenReplayInBrowser,
            _ => throw new ArgumentOutOfRangeException(nameof(request), request, "未知的启动请求"),
        },
        UiState.ShuttingDown => Action.ReportShuttingDown,
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "未知的界面状态"),
    };
}
