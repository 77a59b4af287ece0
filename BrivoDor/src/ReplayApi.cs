/*
 * Wraps the replay endpoints of the business server: list, player, hide and minutes. Each endpoint
 * is keyed either by a user token, or by a device id plus room role and uid. Every public method
 * passes an anonymous object to PostAsync, which serializes it to JSON, posts it with a 20-second
 * limit and unwraps the server's code/message/data envelope. Transport failures, timeouts, nonzero
 * codes and malformed replies all surface as ReplayApiException. On success the caller gets only
 * the data object as a new JsonDocument, which it hands to ReplayPayloadParser or JsonHelp.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BrivoDor;

/// <summary>回放业务接口。与教室音视频 token 互不相同。</summary>
public static class ReplayApi
{
    /// <summary>
    /// Callers can compare these business codes against ReplayApiException codes; here only
    /// CodeUserTokenInvalid is used, to pick a fallback message.
    /// </summary>
    public const int CodeUserTokenInvalid = 30022;
    public const int CodeNoRecord = 30021;     // 没有回放录像(课程已清理)
    public const int CodeUnavailable = 30013;  // 回放暂不可用(未送审/生成中/上传中)

    /// <summary>
    /// One cancellation token built from this limit covers both sending the request and reading the
    /// body.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// ByUserToken is true only when the server's mode field is exactly "user".
    /// </summary>
    public sealed class ReplayListResult
    {
        /// <summary>user = 按 userToken 查询的列表。</summary>
        public string Mode { get; init; } = "";
        public string UserId { get; init; } = "";
        public string Role { get; init; } = "";
        public List<ReplayAvailability> Items { get; init; } = new();
        public bool ByUserToken => Mode == "user";
    }

    /// <summary>
    /// statusV2 is always sent as true. The disposable document lives only inside this method, so
    /// all items are converted into plain objects before it is released.
    /// </summary>
    public static async Task<ReplayListResult> ListAsync(string userToken, string deviceId, string meetingToken = "")
    {
        using var doc = await PostAsync("/api/v1/replay/list", new
        {
            userToken,
            deviceId,
            meetingToken,
            statusV2 = true,
        });
        var root = doc.RootElement;
        return new ReplayListResult
        {
            Mode = JsonHelp.Str(root, "mode"),
            UserId = JsonHelp.Str(root, "userId"),
            Role = JsonHelp.Str(root, "role"),
            Items = JsonHelp.Arr(root, "items").ConvertAll(ReplayPayloadParser.ParseAvailability),
        };
    }

    /// <summary>
    /// The user-token and device variants post to the same player path; the device form identifies
    /// the viewer by role and uid instead of a token.
    /// </summary>
    public static async Task<ReplayPayload> PlayerByUserAsync(
        string userToken,
        string roomId,
        string lessonId,
        string skuName,
        string meetingToken = "")
    {
        using var doc = await PostAsync("/api/v1/replay/player", new
        {
            userToken,
            roomId,
            lessonId,
            skuName,
            meetingToken
        });
        return ReplayPayloadParser.Parse(doc.RootElement);
    }

    public static async Task<ReplayPayload> PlayerByDeviceAsync(
        string deviceId,
        string roomId,
        string role,
        int uid,
        string lessonId,
        string skuName,
        string meetingToken = "")
    {
        using var doc = await PostAsync("/api/v1/replay/player", new
        {
            deviceId,
            roomId,
            role,
            uid,
            lessonId,
            skuName,
            meetingToken
        });
        return ReplayPayloadParser.Parse(doc.RootElement);
    }

    /// <summary>
    /// Hide calls return nothing: the data document is disposed at once, and only a thrown
    /// ReplayApiException signals failure.
    /// </summary>
    public static async Task HideByUserAsync(string userToken, string roomId, string lessonId, string meetingToken = "")
    {
        using var _ = await PostAsync("/api/v1/replay/hide", new
        {
            userToken,
            roomId,
            lessonId,
            meetingToken
        });
    }

    public static async Task HideByDeviceAsync(
        string deviceId,
        string roomId,
        string role,
        int uid,
        string lessonId,
        string meetingToken = "")
    {
        using var _ = await PostAsync("/api/v1/replay/hide", new
        {
            deviceId,
            roomId,
            role,
            uid,
            lessonId,
            meetingToken
        });
    }

    /// <summary>播放页内刷新纪要状态:纪要还在生成时由客户端轮询。</summary>
    public static async Task<ReplayMinutesRefresh> MinutesByUserAsync(
        string userToken, string roomId, string meetingToken = "")
    {
        using var doc = await PostAsync("/api/v1/replay/player/minutes", new
        {
            userToken,
            roomId,
            meetingToken
        });
        return ReplayPayloadParser.ParseMinutesRefresh(doc.RootElement);
    }

    /// <summary>
    /// Unlike the user-token form, the device form also sends lessonId.
    /// </summary>
    public static async Task<ReplayMinutesRefresh> MinutesByDeviceAsync(
        string deviceId, string roomId, string role, int uid, string lessonId, string meetingToken = "")
    {
        using var doc = await PostAsync("/api/v1/replay/player/minutes", new
        {
            deviceId,
            roomId,
            role,
            uid,
            lessonId,
            meetingToken
        });
        return ReplayPayloadParser.ParseMinutesRefresh(doc.RootElement);
    }

    /// <summary>
    /// Works in two stages. The first try covers only network I/O, and any exception there becomes
    /// a code-0 ReplayApiException. The second parses the envelope, where a JsonException becomes a
    /// code-0 error tagged with the HTTP status. ReplayApiExceptions thrown inside the second try
    /// are not caught by its JsonException handler and propagate unchanged.
    /// </summary>
    private static async Task<JsonDocument> PostAsync(string path, object payload)
    {
        HttpStatusCode status;
        string body;
        try
        {
            var client = NordeLix.NordeLixApi.MakeSession();
            using var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");
            using var cts = new CancellationTokenSource(Timeout);
            using var resp = await client.PostAsync(Meeting.MeetingApi.BaseUrl + path, content, cts.Token);
            status = resp.StatusCode;
            body = await resp.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            throw new ReplayApiException(0, "请求超时,请稍后重试");
        }
        catch (Exception ex)
        {
            throw new ReplayApiException(0, "无法连接业务服务器: " + ex.Message);
        }

        try
        {
            using var env = JsonDocument.Parse(body);
            var root = env.RootElement;
            // A missing or non-numeric code counts as -1, so a reply without a code is a
            // rejection. Success depends only on the body's code, not on the HTTP status.
            var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number
                ? c.GetInt32()
                : -1;
            if (code != 0)
            {
                var message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;
                // A non-blank server message wins. Without one, CodeUserTokenInvalid gets a
                // re-login hint and any other code shows its number, e.g. -1 for a reply with no
                // code.
                var shown = string.IsNullOrWhiteSpace(message)
                    ? (code == CodeUserTokenInvalid ? "登录状态已失效,请重新进入一次教室后再看回放" : $"请求失败({code})")
                    : message;
                NordeLix.NordeLixLog.D(
                    $"replay api rejected: path={path} code={code} http={(int)status} message={shown}");
                throw new ReplayApiException(code, shown);
            }

            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                throw new ReplayApiException(0, "业务服务器响应异常");
            // The data element belongs to env, which is disposed on leaving. Re-parsing its raw
            // text gives the caller an independent document that the caller must dispose.
            return JsonDocument.Parse(data.GetRawText());
        }
        catch (JsonException)
        {
            throw new ReplayApiException(0, "业务服务器响应异常(HTTP " + (int)status + ")");
        }
    }
}

/// <summary>
/// A replay-API business failure carrying the server's code and message.
/// </summary>
public sealed class ReplayApiException : Exception
{
    /// <summary>
    /// The message becomes Exception.Message, and Code keeps the server's numeric code.
    /// </summary>
    public ReplayApiException(int code, string message) : base(message) { Code = code; }
    public int Code { get; }
}
