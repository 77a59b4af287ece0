/*
 * Recognises a nine-digit meeting number, with a non-zero first digit, in pasted text and builds
 * page addresses from it. TryParseMeetingNo tries whole-input deep links, whole-input links,
 * grouped bare digits, embedded http(s) share links and finally a labelled number, and stops at
 * the first hit. TryParse runs that first and then repeats the deep, link and share-link checks in
 * the same order to pick the host for the /m/{number} page. Replay text goes through its own three
 * patterns in TryParseReplayUrl. ResolveReplayUrl turns a relative replay path into an absolute
 * one against a server base. The only shared state is the static compiled regexes.
 */
using System;
using System.Text.RegularExpressions;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议号 / 会议口令链接解析与格式化。
///
/// 覆盖的形式（指向 我们自己的 NordeLix 服务器的 /m/{号}）：
///   1) https://域名/m/123456789        正式分享链接（末尾无斜杠）
///   2) nordelix://meet/123456789       深链（也接受 nordelix://m/123456789）
///   3) 123456789                       裸 9 位数字
///
/// 说明：会议号仍是 9 位数字，只是 URL 路径由 /meeting/room/ 改为短路径 /m/。
///
/// 解析必须 宽容（任何带 9 位会议号的文本都能取出），只有明确的格式错误才排除。
/// 宁可多识别、也不要漏。
/// </summary>
public static class MeetingLink
{
    // 9 位会议号内部允许的数字分组分隔符：半角/全角空格、连字符、全角短横（分享文案常按 3-3-3 分组）。
    private const string DigitSep = @"[\p{Zs}\-–—]";
    /// <summary>
    /// Nine digits, where any run of separators may come before each of the last eight, e.g. "123
    /// 456 789" or "123–456—789"; a leading zero never matches.
    /// </summary>
    private const string GroupedNo = @"[1-9](?:" + DigitSep + @"*[0-9]){8}";

    /// <summary>整段就是一个裸 9 位会议号（不忽略空白，不接受分组）。</summary>
    public static bool IsMeetingNo(string? text) =>
        !string.IsNullOrEmpty(text) && BarePattern.IsMatch(text!);

    /// <summary>从任意文本中宽容提取会议号。支持裸数字分组（分享文案按 3-3-3 排版的会议号）。</summary>
    public static bool TryParseMeetingNo(string? raw, out string meetingNo)
    {
        meetingNo = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var input = raw.Trim();

        var deep = DeepPattern.Match(input);
        if (deep.Success) { meetingNo = deep.Groups[1].Value; return true; }

        var link = LinkPattern.Match(input);
        if (link.Success)
        {
            var scheme = link.Groups[1].Value.ToLowerInvariant();
            if (scheme is "http" or "https" or "nordelix")
            {
                meetingNo = link.Groups[3].Value;
                return true;
            }
            return false;
        }

        if (GroupedBarePattern.IsMatch(input))
        {
            // The whole trimmed input is grouped digits, and compacting drops the separators, so
            // "123 456 789" gives "123456789".
            meetingNo = CompactMeetingNo(input);
            return true;
        }

        // Reached only when the input is not one whole link, so a share link inside longer text is
        // caught here. A number followed by a slash or a tenth digit, as in a /replay suffix, is
        // skipped.
        var shareLink = ShareLinkPattern.Match(input);
        if (shareLink.Success)
        {
            meetingNo = shareLink.Groups[3].Value;
            return true;
        }

        // 宽容：分享文案（“视频会议邀请函”“正式会议标题：…”等）里嵌着会议号，
        // 只要有“会议号”标记就按 9 位数字提取（含常见的 3-3-3 分组）。
        var labeled = LabeledPattern.Match(input);
        // Example: "会议号：123 456 789" yields "123456789", while "会议号 1234567890" fails because the
        // lookahead sees a tenth digit.
        if (labeled.Success) { meetingNo = CompactMeetingNo(labeled.Groups[1].Value); return true; }

        return false;
    }

    private static string CompactMeetingNo(string raw)
    {
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
            if (ch is >= '0' and <= '9') sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>会议号 3-3-3 分组显示；非 9 位则原样返回。</summary>
    public static string FormatRoomNo(string? roomNo)
    {
        var n = (roomNo ?? "").Trim();
        // Only the length is checked, so any nine characters are split 3-3-3, e.g. "123456789"
        // becomes "123 456 789".
        if (n.Length != 9) return n;
        return $"{n[..3]} {n[3..6]} {n[6..]}";
    }

    /// <summary>
    /// 从任意文本中提取会议回放路径。规范口令短形式 /replay/{号}；
    /// 也接受历史 replayUrl（/m/{号}/replay）、深链 nordelix://replay/{号}。
    /// </summary>
    public static bool TryParseReplayUrl(string? raw, out string url)
    {
        url = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var input = raw.Trim();

        var deep = ReplayDeepPattern.Match(input);
        if (deep.Success) { url = "/replay/" + deep.Groups[1].Value + deep.Groups[2].Value; return true; }

        var link = ReplayLinkPattern.Match(input);
        if (link.Success)
        {
            var scheme = link.Groups[1].Value.ToLowerInvariant();
            // A scheme other than http(s) returns false at once, and the legacy pattern is not
            // tried.
            if (scheme is not ("http" or "https")) return false;
            url = $"{scheme}://{link.Groups[2].Value}/replay/{link.Groups[3].Value}{link.Groups[4].Value}";
            return true;
        }

        var legacy = LegacyReplayPattern.Match(input);
        if (!legacy.Success) return false;
        var legacyScheme = legacy.Groups[1].Value.ToLowerInvariant();
        if (legacyScheme is not ("http" or "https")) return false;
        // The legacy /m/{number}/replay form is kept as is; only the scheme is lowercased and any
        // trailing slash removed.
        url = $"{legacyScheme}://{legacy.Groups[2].Value}/m/{legacy.Groups[3].Value}/replay{legacy.Groups[4].Value}";
        return true;
    }

    /// <summary>
    /// 补全回放页 URL：响应里可能是相对路径，用实际请求的服务器基址拼成绝对 URL，
    /// 精确到该服务器 + 会议。
    /// </summary>
    public static string ResolveReplayUrl(string? url, string? baseUrl)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0) return "";
        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return u;
        var b = (baseUrl ?? "").Trim().TrimEnd('/');
        return u.StartsWith('/') && b.Length > 0 ? b + u : "";
    }

    /// <summary>
    /// 从任意文本中提取会议号及可打开的会议页。
    /// webUrl 绑定所传 baseUrl；若原文自带域名（分享链接）则优先用原文域名。
    /// </summary>
    public static bool TryParse(string? raw, string? baseUrl, out string meetingNo, out string webUrl)
    {
        meetingNo = "";
        webUrl = "";

        // The number always comes from TryParseMeetingNo; the checks below only choose the host,
        // so both agree on which link was used.
        if (!TryParseMeetingNo(raw, out var no)) return false;

        var input = (raw ?? "").Trim();
        var base_ = (baseUrl ?? "").Trim().TrimEnd('/');

        // nordelix://m/... 后续不携带域名
        if (DeepPattern.Match(input).Success)
        {
            meetingNo = no;
            // With an empty base this yields the relative "/m/123456789".
            webUrl = base_ + "/m/" + no;
            return true;
        }

        // http(s) 链接带域名，路径用 /m/{号}（不再使用旧的 /meeting/room/{号}）。
        var link = LinkPattern.Match(input);
        if (link.Success)
        {
            var scheme = link.Groups[1].Value.ToLowerInvariant();
            if (scheme is "http" or "https")
            {
                meetingNo = no;
                // Keeps the pasted host and the lowercased scheme, and rewrites old /meeting/room
                // or /meet/room paths to /m/.
                webUrl = $"{scheme}://{link.Groups[2].Value}/m/{no}";
                return true;
            }
            // 深链 nordelix://{host}/m/... -> 回退服务器基址
            if (scheme == "nordelix")
            {
                meetingNo = no;
                webUrl = base_ + "/m/" + no;
                return true;
            }
        }

        var shareLink = ShareLinkPattern.Match(input);
        if (shareLink.Success)
        {
            meetingNo = no;
            webUrl = $"{shareLink.Groups[1].Value.ToLowerInvariant()}://{shareLink.Groups[2].Value}/m/{no}";
            return true;
        }

        meetingNo = no;
        // Grouped and labelled numbers carry no host, so the base is used.
        webUrl = base_ + "/m/" + no;
        return true;
    }

    // 已知的“会议链接前导”：scheme://host/(m|meeting/room|meet/room)/。
    // 兼容旧链接 /meeting/room/{号} 与 /meet/room/{号}（不生成）。
    // 整段锚定保证不吃掉子路径，只放行以 ?# 起始的 query/fragment（宽容解析）。
    private static readonly Regex LinkPattern = new(
        @"^([a-zA-Z][a-zA-Z0-9+.\-]*)://([^/ ]+)/(?:m|meeting/room|meet/room)/([1-9][0-9]{8})(?:[?#][!-~]*)?$",
        RegexOptions.Compiled);

    // 深链风格：nordelix://{m|meet}/{号}
    private static readonly Regex DeepPattern = new(
        @"^nordelix://(?:m|meet)/([1-9][0-9]{8})(?:[?#][!-~]*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 裸数字：整段正好是 9 位。
    private static readonly Regex BarePattern = new(@"^[1-9][0-9]{8}$", RegexOptions.Compiled);

    // 裸会议号（分享文案把 9 位按 3-3-3 分组）
    private static readonly Regex GroupedBarePattern = new(@"^" + GroupedNo + "$", RegexOptions.Compiled);

    // 文本中嵌入的 http(s) 会议链接（不要求整段匹配），号后不得再接数字或子路径。
    private static readonly Regex ShareLinkPattern = new Regex(
        @"(https?)://([^/\s?#]+)/(?:m|meeting/room|meet/room)/([1-9][0-9]{8})(?![0-9/])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 宽容：标题行 / 标签旁的会议号，覆盖邮件、聊天等常见携带方式。
    private static readonly Regex LabeledPattern = new Regex(
        @"会议\s*号(?:码)?\s*[:：]?\s*(" + GroupedNo + @")(?![\p{Zs}\-–—]*[0-9])",
        RegexOptions.Compiled);

    // 会议回放链接前导：scheme://host/replay/{号}。
    private static readonly Regex ReplayLinkPattern = new(
        @"^([a-zA-Z][a-zA-Z0-9+.\-]*)://([^/ ]+)/replay/([1-9][0-9]{8})/?([?#][!-~]*)?$",
        RegexOptions.Compiled);

    // 深链风格：nordelix://replay/{号}/...
    private static readonly Regex ReplayDeepPattern = new(
        @"^nordelix://replay/([1-9][0-9]{8})/?([?#][!-~]*)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Historical/transition replayUrl: scheme://host/m/{id}/replay.
    private static readonly Regex LegacyReplayPattern = new(
        @"^([a-zA-Z][a-zA-Z0-9+.\-]*)://([^/ ]+)/m/([1-9][0-9]{8})/replay/?([?#][!-~]*)?$",
        RegexOptions.Compiled);
}
