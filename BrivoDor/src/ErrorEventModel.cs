/*
 * Cleans up client error events and turns them into the upload request body. SanitizeText and
 * SanitizeContext mask URLs, secrets, phone numbers and ID numbers. Fingerprint hashes normalized
 * key fields so repeated errors collapse to one value, and IsDuplicate applies the 10-minute merge
 * window. ClipForWire clamps an event's fields in place before BuildBatchBody serializes a batch.
 * Queue, batch, retry and backoff helpers are pure functions over counts and epoch milliseconds,
 * so callers hold all queue state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrivoDor;

/// <summary>一条客户端异常事件(含丢给服务端的字段)。</summary>
public sealed class ErrorEvent
{
    // ---- 上报前加上的 ----
    public string ClientReportId { get; set; } = "";
    /// <summary>
    /// Kept as given; BuildBatchBody writes it unchanged as occurredAt, and nothing here converts
    /// or checks its unit.
    /// </summary>
    public long OccurredAt { get; set; }

    // ---- 事件身份 ----
    public string Kind { get; set; } = ErrorReportPolicy.KindError;

    /// <summary>分类码(<see cref="ErrorCategories"/>)。历史缓存可能带旧值,
    /// 组包时用 <see cref="ErrorCategories.Normalize"/> 归一。</summary>
    public string Category { get; set; } = "other";

    /// <summary>异常 .NET 类型名。</summary>
    public string ExceptionType { get; set; } = "";

    /// <summary>异常消息 + 内部异常链。</summary>
    public string Message { get; set; } = "";

    /// <summary>
    /// Clipped by ClipForWire to its last StackMaxBytes UTF-8 bytes; only the second trimmed line
    /// (see FirstFrame) enters the fingerprint.
    /// </summary>
    public string Stack { get; set; } = "";

    /// <summary>抛异常的线程(Thread.Name,为空则 "#ManagedThreadId")。</summary>
    public string Thread { get; set; } = "";

    /// <summary>当前页:settings/watch/login/callback/room/review/other。</summary>
    public string Page { get; set; } = "";

    /// <summary>业务最小上下文白名单。</summary>
    public Dictionary<string, string> Context { get; set; } = new();

    /// <summary>
    /// ClipForWire keeps the first 64 characters of RoomId and SessionId.
    /// </summary>
    public string RoomId { get; set; } = "";
    public string SessionId { get; set; } = "";

    /// <summary>"teacher" / "student";留空表示服务端从 Token 反查。</summary>
    public string Role { get; set; } = "";

    /// <summary>会话启动时长。</summary>
    public int SessionUptimeSecs { get; set; }
    /// <summary>
    /// DuringClass and ClassElapsedSecs are sent as they are, except that ClipForWire clamps the
    /// seconds to 0..SecondsMax.
    /// </summary>
    public bool DuringClass { get; set; }
    public int ClassElapsedSecs { get; set; }

    /// <summary>
    /// Unsigned, but ClipForWire caps it at int.MaxValue before sending.
    /// </summary>
    public uint Uid { get; set; }

    /// <summary>生成时已同类事件次数(=1+相同 fingerprint 的去重次数),上限 10000。</summary>
    public int EventCount { get; set; } = 1;

    /// <summary>客户端去重指纹;相同 category + fingerprint 在 10 分钟内的事件合并。</summary>
    public string Fingerprint { get; set; } = "";

    /// <summary>已尝试发送次数。</summary>
    public int Attempts { get; set; }

    /// <summary>下次允许重试的纪元秒(<c>NextAttemptAt</c>);0 = 随发送。</summary>
    public long NextAttemptAt { get; set; }
}

/// <summary>错误上报策略的可测试 helper 集合。</summary>
public static class ErrorReportPolicy
{
    /// <summary>
    /// ClipForWire and BuildBatchBody both force this value, so any other Kind on an event never
    /// reaches the wire.
    /// </summary>
    public const string KindError = "error";

    /// <summary>Message 8KB(超出保留末尾)。</summary>
    public const int MessageMaxBytes = 8192;

    /// <summary>Stack 48KB。</summary>
    public const int StackMaxBytes = 49152;

    /// <summary>Context 8KB(整个 JSON 超限则 context 只留 <c>_truncated</c>)。</summary>
    public const int ContextMaxBytes = 8192;

    /// <summary>字符长度上限(头部截断)。</summary>
    public const int PageMaxChars = 255;
    public const int ExceptionTypeMaxChars = 255;
    public const int ThreadMaxChars = 64;
    public const int RoomIdMaxChars = 64;
    public const int SessionIdMaxChars = 64;
    public const int RoleMaxChars = 16;
    public const int ClientReportIdMaxChars = 64;

    /// <summary>队列 ≤50 条或 ≤2MB(JSON 序列化总长)。</summary>
    public const int QueueMaxEvents = 50;
    /// <summary>
    /// 2 × 1024 × 1024 = 2097152 bytes, compared against the caller's total JSON length.
    /// </summary>
    public const long QueueMaxBytes = 2 * 1024 * 1024;

    /// <summary>每 batch 20 条。</summary>
    public const int BatchMaxEvents = 20;

    /// <summary>单条事件 attempts 上限 6;到 6 仍失败则从队列移除。</summary>
    public const int MaxAttempts = 6;

    /// <summary>相同 fingerprint 10 分钟内合并的窗口。</summary>
    public const long DedupeWindowMs = 10 * 60 * 1000;

    /// <summary>同一小时桶接受事件上限。</summary>
    public const int HourlyMaxEvents = 60;

    /// <summary>单小时内 batch 数上限。</summary>
    public const int HourlyMaxBatches = 30;

    /// <summary>EventCount 上限。</summary>
    public const int EventCountMax = 10000;

    /// <summary>
    /// Upper clamp for SessionUptimeSecs and ClassElapsedSecs; 2592000 seconds is 30 days.
    /// </summary>
    public const int SecondsMax = 2592000;

    /// <summary>
    /// Picks a delay by attempt count: 0 or negative gives 0, 1 gives 2000, 3 gives 60000, and any
    /// count of 5 or more gives the last entry, 1800000.
    /// </summary>
    public static long BackoffMs(int attempts) =>
        attempts > 0 ? BackoffScheduleMs[Math.Min(attempts, BackoffScheduleMs.Length) - 1] : 0;

    /// <summary>队列硬上限:恰好 50 条 / 恰好 2MB 仍可用,超过即失效。</summary>
    public static bool ExceedsQueueLimits(int count, long bytes) =>
        count > QueueMaxEvents || bytes > QueueMaxBytes;

    /// <summary>一次 batch 实际发出的条数:pending < 20 时只发 pending 条。</summary>
    public static int BatchCount(int pending) => Math.Clamp(pending, 0, BatchMaxEvents);

    /// <summary>第一条的 OccurredAt 在 10 分钟内为 <c>true</c>。</summary>
    public static bool IsDuplicate(long firstMs, long nowMs) =>
        firstMs > 0 && nowMs >= firstMs && nowMs - firstMs < DedupeWindowMs;

    /// <summary>
    /// Integer division gives the hour index since the epoch, for example 7_200_000 ms is bucket 2
    /// and 7_199_999 is bucket 1.
    /// </summary>
    public static long HourBucket(long nowMs) => nowMs / 3_600_000L;

    /// <summary>标准化归一化指纹输入:去 hex 地址/数字/GUID、转小写、折叠空白。</summary>
    public static string NormalizeForFingerprint(string? text, int limit = 200)
    {
        // Null and empty both normalize to "", so events without a message still hash the same
        // way.
        if (string.IsNullOrEmpty(text)) return "";
        // Hex literals, GUIDs and standalone decimal numbers all become "#". For example, "Read 42
        // bytes at 0xFF" becomes "read # bytes at #".
        var m = FingerprintNoise.Replace(text, "#");
        // A null separator array splits on any whitespace, so tabs, newlines and space runs fold
        // into one space.
        var tokens = m.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var s = string.Join(" ", tokens);
        // Cut after normalizing, so the limit counts characters of the folded text.
        return s.Length <= limit ? s : s[..limit];
    }

    /// <summary>首条非空栈帧:去行首空白,跳过头帧,只有一帧时退回头帧。</summary>
    public static string FirstFrame(string? stack)
    {
        // Blank and whitespace-only lines are dropped, so blank lines between frames never count
        // as a frame.
        var frames = (from l in SplitLines(stack ?? "") select l.Trim()).Where(f => f.Length > 0).ToArray();
        if (frames.Length == 0) return "";
        // The first line is skipped. Given "X: boom", "at A.B()", "at C.D()", the result is "at
        // A.B()".
        return frames.Length > 1 ? frames[1] : frames[0];
    }

    /// <summary>完整指纹(返回小写 32 位 hex):<c>sha1(UTF-8(platform|category|exceptionType|normalize(message)|normalize(FirstFrame(stack))|page))</c> 的前 32 位。</summary>
    public static string Fingerprint(string platform, string category, string exceptionType,
                                     string? message, string? stack, string? page)
    {
        // Field order and separator are part of the hash input; changing either changes every
        // fingerprint and breaks merging with events already queued.
        const string sep = "|";
        string[] parts =
        {
            string.IsNullOrEmpty(platform) ? "other" : platform,
            string.IsNullOrEmpty(category) ? "other" : category,
            (exceptionType ?? "").Trim().ToLowerInvariant(),
            NormalizeForFingerprint(message),
            NormalizeForFingerprint(FirstFrame(stack), 160),
            (page ?? "").Trim().ToLowerInvariant(),
        };
        // A missing platform or category hashes as "other". Message is normalized to 200
        // characters, the frame to 160, and type and page are only trimmed and lowercased.
        var raw = string.Join(sep, parts);
        var digest = SHA1.HashData(Encoding.UTF8.GetBytes(raw));
        // SHA-1 gives 40 hex characters; only the first 32 are kept, lowercased.
        return Convert.ToHexString(digest).ToLowerInvariant()[..32];
    }

    /// <summary>按 <see cref="LineBreaks" /> 切行。不用 <c>string.Split(char[])</c>:.NET 在数组里有 \r
    /// 时会把 <c>\r\n</c> 计两次,每行之间多一个空串 —— 头帧判定(<see cref="FirstFrame"/>)会拿空串去当首帧。</summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        // start marks where the current line begins.
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // Any char in LineBreaks ends a line; other chars only move i forward.
            if (Array.IndexOf(LineBreaks, text[i]) < 0) continue;
            yield return text.Substring(start, i - start);
            // Skipping the \n here keeps "a\r\nb" to two lines; two separate breaks such as "\n\n"
            // still give an empty line.
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; // \r\n 视作一个分隔符
            start = i + 1;
        }
        // Text after the last break is yielded; a trailing break adds no empty final line.
        if (start < text.Length) yield return text.Substring(start);
    }

    /// <summary>脱敏: URL 去 query/fragment;<c>token/access_token/meetingToken/roomToken/userToken/
    /// password/secret/signature/sig/authorization</c>=值 → <c>=***</c>;手机号/身份证号脱敏。</summary>
    public static string SanitizeText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // URLs are handled first, so a token inside a query string is removed with the query
        // before SecretRe runs.
        var s = UrlRe.Replace(text, StripUrlQuery);
        // $1 keeps the key as written, in any case, so "Token: abc" becomes "Token=***".
        s = SecretRe.Replace(s, "$1=***");
        // The lookarounds only match an 11-digit run that is not part of a longer digit run, so an
        // 18-digit ID is left for IdCardRe.
        s = PhoneRe.Replace(s, "1*********");
        s = IdCardRe.Replace(s, "[身份证号已脱敏]");
        return s;
    }

    /// <summary>去掉 URL 的 query/fragment 及末尾标点。</summary>
    private static string StripUrlQuery(Match match)
    {
        // UrlRe stops only at whitespace, quotes and angle brackets, so the match can include
        // trailing sentence punctuation.
        var url = match.Value;
        int cut = url.IndexOfAny(new[] { '?', '#' });
        // Everything from the first '?' or '#' is dropped, including any punctuation after it.
        if (cut >= 0) url = url.Substring(0, cut);
        return url.TrimEnd(UrlTrailingPunctuation);
    }

    /// <summary>脱敏后的 context 字典:key 1-64 字符;JSON 超 8KB 则返回 <c>{"_truncated":"context 超过 8KB 未保存"}</c>。</summary>
    public static Dictionary<string, string> SanitizeContext(IReadOnlyDictionary<string, string>? context)
    {
        var result = new Dictionary<string, string>();
        if (context == null) return result;
        foreach (var kv in context)
        {
            // Keys are trimmed and then cut to 64 characters; if two keys become equal, the later
            // one overwrites the earlier.
            var key = (kv.Key ?? "").Trim();
            if (key.Length == 0) continue;
            result[ClipHead(key, 64)] = SanitizeText(kv.Value);
        }
        // Size is measured on serializer output, where default escaping can make non-ASCII text
        // longer than its raw UTF-8.
        var json = JsonSerializer.Serialize(result);
        if (Encoding.UTF8.GetByteCount(json) > ContextMaxBytes)
            return new Dictionary<string, string> { ["_truncated"] = "context 超过 8KB 未保存" };
        return result;
    }

    /// <summary>字符截断到 <paramref name="maxChars"/> 字符。</summary>
    public static string ClipHead(string? text, int maxChars)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Keeps the head. maxChars counts UTF-16 chars, not bytes.
        return text.Length <= maxChars ? text : text[..maxChars];
    }

    /// <summary>保留 UTF-8 末尾 <paramref name="maxBytes"/> 字节,前面全删并设 <c>…(前段已截断)…\n</c>;
    /// 截到 UTF-8 首字节起点不会留半个字符。</summary>
    public static string ClipTailBytes(string? text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var bytes = Encoding.UTF8.GetBytes(text);
        // Text already within the limit is returned as is, with no marker.
        if (bytes.Length <= maxBytes) return text;
        var marker = "…(前段已截断)…\n";
        // The marker takes 24 bytes, so with 8192 bytes up to 8168 bytes of tail are kept; if
        // maxBytes is below 24, keep is 0 and only the marker is returned.
        int keep = Math.Max(0, maxBytes - Encoding.UTF8.GetByteCount(marker));
        // For 10000 bytes and maxBytes 8192, cut starts at 1832 and moves forward past any
        // continuation bytes.
        int cut = bytes.Length - keep;
        // 不能把一个 UTF-8 续字节(10xxxxxx)留作起点
        while (cut < bytes.Length && (bytes[cut] & 0xC0) == 0x80) cut++;
        return marker + Encoding.UTF8.GetString(bytes, cut, bytes.Length - cut);
    }

    /// <summary>对即将发送的条目再钳制一次各字段长度与取值范围。</summary>
    public static void ClipForWire(ErrorEvent report)
    {
        // Mutates the event in place; running it twice gives the same result.
        report.Kind = KindError;
        report.Category = ErrorCategories.Normalize(report.Category);
        report.ClientReportId = ClipHead(report.ClientReportId, ClientReportIdMaxChars);
        report.ExceptionType = ClipHead(report.ExceptionType, ExceptionTypeMaxChars);
        report.Thread = ClipHead(report.Thread, ThreadMaxChars);
        report.Page = ClipHead(report.Page, PageMaxChars);
        report.Message = ClipTailBytes(report.Message, MessageMaxBytes);
        report.Stack = ClipTailBytes(report.Stack, StackMaxBytes);
        report.RoomId = ClipHead(report.RoomId, RoomIdMaxChars);
        report.SessionId = ClipHead(report.SessionId, SessionIdMaxChars);
        report.Role = ClipHead(report.Role, RoleMaxChars);
        report.SessionUptimeSecs = Math.Clamp(report.SessionUptimeSecs, 0, SecondsMax);
        report.ClassElapsedSecs = Math.Clamp(report.ClassElapsedSecs, 0, SecondsMax);
        if (report.Uid > int.MaxValue) report.Uid = int.MaxValue;
        // A count of 0 or less is raised to 1, since the event itself counts once.
        report.EventCount = Math.Clamp(report.EventCount, 1, EventCountMax);
    }

    /// <summary>组装 JSON 请求体:顶层 <c>platform</c>/<c>buildChannel</c>;context 只在非空时发送。</summary>
    public static string BuildBatchBody(string platform, string appVersion, string osVersion,
                                        string deviceModel, string deviceId, string buildChannel,
                                        IEnumerable<ErrorEvent> events)
    {
        // No clipping or sanitizing happens here; callers run ClipForWire first. Fingerprint,
        // Attempts and NextAttemptAt are not written.
        var items = new JsonArray();
        foreach (var e in events)
        {
            var o = new JsonObject
            {
                ["clientReportId"] = e.ClientReportId,
                ["occurredAt"] = e.OccurredAt,
                ["kind"] = ErrorReportPolicy.KindError,
                ["category"] = ErrorCategories.Normalize(e.Category),
                ["exceptionType"] = e.ExceptionType,
                ["message"] = e.Message,
                ["stack"] = e.Stack,
                ["thread"] = e.Thread,
                ["page"] = e.Page,
                ["sessionUptimeSecs"] = e.SessionUptimeSecs,
                ["duringClass"] = e.DuringClass,
                ["classElapsedSecs"] = e.ClassElapsedSecs,
                ["roomId"] = e.RoomId,
                ["sessionId"] = e.SessionId,
                ["uid"] = e.Uid,
                ["role"] = e.Role,
                ["eventCount"] = e.EventCount,
            };
            // An empty context leaves out the key entirely instead of sending {}.
            if (e.Context.Count > 0)
            {
                var ctx = new JsonObject();
                foreach (var kv in e.Context) ctx[kv.Key] = kv.Value;
                o["context"] = ctx;
            }
            items.Add(o);
        }
        var root = new JsonObject
        {
            ["platform"] = platform,
            ["appVersion"] = appVersion,
            ["osVersion"] = osVersion,
            ["deviceModel"] = deviceModel,
            ["deviceId"] = deviceId,
            ["buildChannel"] = buildChannel,
            ["events"] = items,
        };
        // Batch size is not limited here; callers pass at most BatchCount events.
        return root.ToJsonString();
    }

    /// <summary>失败退避时间表(按 attempts 取值,超出取最后一项)。</summary>
    public static readonly long[] BackoffScheduleMs = { 2_000, 10_000, 60_000, 300_000, 1_800_000 };

    /// <summary>
    /// The \b anchors stop digits inside identifiers such as "utf8" from being replaced; only the
    /// 0x form matches hex without boundaries.
    /// </summary>
    private static readonly Regex FingerprintNoise = new(
        @"0x[0-9a-fA-F]+|" +
        @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b|" +
        @"\b\d+(?:\.\d+)?\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>所有换行符,用于切行。\n \r \v \f \x1C \x1D \x1E \x85 \x2028 \x2029。</summary>
    private static readonly char[] LineBreaks =
    {
        '\n', '\r', '\v', '\f', '\x1c', '\x1d', '\x1e', '\x85', '\x2028', '\x2029',
    };

    // 脱敏用静态 Regex 集合
    private static readonly Regex PhoneRe =
        new(@"(?<!\d)1[3-9]\d{9}(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// 17 digits plus a final digit or X, with no digit on either side.
    /// </summary>
    private static readonly Regex IdCardRe =
        new(@"(?<!\d)\d{17}[\dXx](?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex UrlRe =
        new(@"https?://[^\s""'<>]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys match only at a word start, and the value runs up to whitespace, &amp;, comma,
    /// semicolon or a quote; for authorization, a leading scheme word is taken with the value.
    /// </summary>
    private static readonly Regex SecretRe =
        new(@"\b(token|access_token|meetingtoken|roomtoken|usertoken|password|passwd|pwd|secret|signature|sig|authorization)" +
            @"\s*[=:]\s*(?:(?<=authorization\s*[=:]\s*)\w+\s+)?[^\s&,;""']+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Holds both ASCII and full-width punctuation, so URLs embedded in Chinese sentences are
    /// trimmed too.
    /// </summary>
    private static readonly char[] UrlTrailingPunctuation =
        { '.', ',', ';', ':', '!', '?', ')', ']', '}', '。', '，', '；', '：', '！', '？', '、', '）', '】' };
}
