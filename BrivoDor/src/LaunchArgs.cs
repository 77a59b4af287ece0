/*
 * Turns the process's command-line tokens into static switches and values that the rest of the app
 * reads after Parse has run. Plain switches are case-insensitive whole-token matches. Valued
 * options take the token that follows them. Tokens that look like links go to three extractors,
 * which look for a class code, a meeting number and a replay link. Derived flags such as
 * SkipUpdateCheck are computed in the same pass, and the three link values are read once through
 * the Consume methods, which clear them.
 */
using System.Text.Json;

namespace BrivoDor;

/// <summary>
/// 启动参数解析(抽出来,让自动化驱动能调而不用真启动)。
///
/// 全自动钩子,用于无人值守跑端到端回归:
///   -autoJoin                自动加入课堂
///   -autoReceive             进入课堂后自动点「我要接收」
///   -autoShare               进入课堂(发布者)后自动点一次「分享」
///   -autoShareWindow &lt;kw&gt;  进入课堂(发布者)后自动选标题含 kw 的窗口开始发布
///   -panelDebug              启动时自动开调试面板
///   -uiPreview               界面实机自检预览
/// </summary>
public static class LaunchArgs
{
    public static bool AutoJoin { get; private set; }
    public static bool AutoReceive { get; private set; }
    public static bool AutoShare { get; private set; }
    public static bool AutoAnnot { get; private set; }
    public static bool NoCamera { get; private set; }
    public static bool AutoChat { get; private set; }
    public static bool PanelDebug { get; private set; }
    public static string? AutoShareWindowKeyword { get; private set; }
    public static string? RoomId { get; private set; }
    public static bool UiPreview { get; private set; }
    /// <summary>
    /// -uiPreviewRole student | teacher:界面实机自检预览进对应「房间角色」。
    /// </summary>
    public static string? UiPreviewRole { get; private set; }
    /// <summary>
    /// -uiPreviewShare:界面实机自检预览的屏幕分享场景。
    /// </summary>
    public static bool UiPreviewShare { get; private set; }
    public static string? MeetingAutoShareWindowKeyword { get; private set; }
    public static bool MeetingAutoAnnot { get; private set; }
    public static string? ShortCode { get; private set; }

    /// <summary>预约会议号(深链参数)</summary>
    public static string? MeetingNo { get; private set; }
    /// <summary>课堂回放链接(深链参数)</summary>
    public static string? ReplayUrl { get; private set; }

    /// <summary>
    /// 消费一次 shortCode(读完即清,防重进会话页反复用同一码再 join)。</summary>
    public static string? ConsumeShortCode()
    {
        // Read-and-clear: the first call returns the code set by Parse, and every later call
        // returns null until Parse runs again.
        var s = ShortCode;
        ShortCode = null;
        return s;
    }

    /// <summary>
    /// Same read-once behaviour as ConsumeShortCode, applied to the meeting number;
    /// ConsumeReplayUrl below does the same for the replay link.
    /// </summary>
    public static string? ConsumeMeetingNo()
    {
        var s = MeetingNo;
        MeetingNo = null;
        return s;
    }

    public static string? ConsumeReplayUrl()
    {
        var s = ReplayUrl;
        ReplayUrl = null;
        return s;
    }

    public static string? CrashTest { get; private set; }
    public static string? CrashUploadBase { get; private set; }
    /// <summary>
    /// --upload-crashes:上传崩溃报告的短命模式。
    /// </summary>
    public static bool UploadCrashes { get; private set; }
    /// <summary>
    /// --upload-errors:上传错误报告。
    /// </summary>
    public static bool UploadErrors { get; private set; }
    /// <summary>
    /// -errorTest &lt;ExceptionType&gt;:自检用的故障注入。
    /// </summary>
    public static string? ErrorTest { get; private set; }

    /// <summary>更新安装自检。</summary>
    public static bool AppUpdateSelfCheck { get; private set; }

    /// <summary>给自检/自动化用的"跳过 App 升级检查"开关。</summary>
    public static bool SkipUpdateCheck { get; private set; }

    /// <summary>虚化背景自检。</summary>
    public static bool VirtualBgSelfCheck { get; private set; }

    /// <summary>跳过登录门禁。</summary>
    public static bool SkipLoginGate { get; private set; }

    /// <summary>
    /// Every property is reassigned on each call, so a second Parse replaces all earlier results
    /// rather than merging with them. Contains compares whole tokens, so -autoShareWindow sets only
    /// the keyword and never AutoShare.
    /// </summary>
    public static void Parse(string[] args)
    {
        AutoJoin = args.Contains("-autoJoin", StringComparer.OrdinalIgnoreCase);
        AutoReceive = args.Contains("-autoReceive", StringComparer.OrdinalIgnoreCase);
        AutoShare = args.Contains("-autoShare", StringComparer.OrdinalIgnoreCase);
        AutoAnnot = args.Contains("-autoAnnot", StringComparer.OrdinalIgnoreCase);
        NoCamera = args.Contains("-noCamera", StringComparer.OrdinalIgnoreCase);
        AutoChat = args.Contains("-autoChat", StringComparer.OrdinalIgnoreCase);
        PanelDebug = args.Contains("-panelDebug", StringComparer.OrdinalIgnoreCase);
        // For a valued option the following token is taken as is: "-autoShareWindow Chrome" gives
        // "Chrome", while a trailing -autoShareWindow with nothing after it gives null.
        AutoShareWindowKeyword = ArgValue(args, "-autoShareWindow");
        MeetingAutoShareWindowKeyword = ArgValue(args, "-meetingAutoShareWindow");
        MeetingAutoAnnot = args.Contains("-meetingAutoAnnot", StringComparer.OrdinalIgnoreCase);
        RoomId = ArgValue(args, "-roomId");
        UiPreview = args.Contains("-uiPreview", StringComparer.OrdinalIgnoreCase);
        UiPreviewRole = ArgValue(args, "-uiPreviewRole");
        UiPreviewShare = args.Contains("-uiPreviewShare", StringComparer.OrdinalIgnoreCase);
        CrashTest = ArgValue(args, "-crashTest");
        CrashUploadBase = ArgValue(args, "-crashUploadBase");
        UploadCrashes = args.Contains("--upload-crashes", StringComparer.OrdinalIgnoreCase);
        UploadErrors = args.Contains("--upload-errors", StringComparer.OrdinalIgnoreCase);
        ErrorTest = ArgValue(args, "-errorTest");
        AppUpdateSelfCheck = args.Contains("-appUpdateSelfCheck", StringComparer.OrdinalIgnoreCase);
        VirtualBgSelfCheck = args.Contains("-virtualBgSelfCheck", StringComparer.OrdinalIgnoreCase);
        // True whenever any self-check, crash or error upload, fault-injection or automation
        // switch is present, including -liveKitCheck and -uiShot, which are tested here but not
        // stored. RoomId, UiPreviewRole and CrashUploadBase on their own do not set it.
        SkipUpdateCheck = AppUpdateSelfCheck || VirtualBgSelfCheck || UploadCrashes || UploadErrors || UiPreview
            || UiPreviewShare || CrashTest != null || ErrorTest != null || AutoJoin || AutoReceive || AutoShare || AutoShareWindowKeyword != null
            || MeetingAutoShareWindowKeyword != null || MeetingAutoAnnot || AutoAnnot || AutoChat || PanelDebug || NoCamera
            || args.Contains("-liveKitCheck", StringComparer.OrdinalIgnoreCase)
            || args.Contains("-uiShot", StringComparer.OrdinalIgnoreCase);
        // Never taken from the arguments: Parse always leaves SkipLoginGate false.
        SkipLoginGate = false;
        // deep link:收集 nordelix:// 与 http(s):// 形式的参数,
        // 分别提取加课码、预约会议号、回放链接。
        var deepLinks = args.Where(a => a.StartsWith("nordelix://", StringComparison.OrdinalIgnoreCase)
                                     || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                     || a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)).ToList();
        // Each extractor runs over the link tokens in argument order, and the first non-null
        // result wins, so with two class-code links the earlier one is used.
        ShortCode = deepLinks.Select(TryExtractCode).FirstOrDefault(c => c is not null);
        MeetingNo = deepLinks.Select(TryExtractMeetingNo).FirstOrDefault(n => n is not null);
        ReplayUrl = deepLinks.Select(TryExtractReplayUrl).FirstOrDefault(u => u is not null);
    }

    /// <summary>
    /// 从 URL 提取预约会议号,交 MeetingLink.TryParseMeetingNo 解析。
    /// </summary>
    public static string? TryExtractMeetingNo(string text)
        => Meeting.MeetingLink.TryParseMeetingNo(text, out var m) ? m : null;

    /// <summary>
    /// 从 URL 提取课堂回放链接,交 MeetingLink.TryParseReplayUrl 解析。
    /// </summary>
    public static string? TryExtractReplayUrl(string text)
        => Meeting.MeetingLink.TryParseReplayUrl(text, out var u) ? u : null;

    /// <summary>
    /// 从 URL 提取8位码。
    ///   https://host[:port]/.../{code8}
    ///   nordelix://{code8}
    /// 会议/回放路由类链接(/m/、/meeting/room/、/meet/room/、/replay/)末段虽也可能是 8 位,
    /// 但不是加课码,必须排除。
    /// </summary>
    public static string? TryExtractCode(string text)
    {
        // 预约会议号链与回放链绝不当 shortCode 返回——由会议号/回放路径处理。
        if (System.Text.RegularExpressions.Regex.IsMatch(text,
                @"^(?:[a-zA-Z][a-zA-Z0-9+.\-]*://[^/ ]+/(?:m|meeting/room|meet/room|replay)/|nordelix://(?:m|meet|replay)/)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return null;
        // 路由段已被上面 regex 排除,故此处匹配访问码安全
        var m = System.Text.RegularExpressions.Regex.Match(text, @"/([0-9A-Za-z]{8})$");
        if (m.Success) return m.Groups[1].Value;
        var m2 = System.Text.RegularExpressions.Regex.Match(text, @"^nordelix://([0-9A-Za-z]{8})$");
        return m2.Success ? m2.Groups[1].Value : null;
    }

    /// <summary>
    /// Finds the first token equal to key, ignoring case, and returns the token after it, or null
    /// when the key is absent or is the last token. The value is not checked, so "-roomId
    /// -autoJoin" yields "-autoJoin" as the room id.
    /// </summary>
    private static string? ArgValue(string[] args, string key)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, key, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
