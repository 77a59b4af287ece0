/*
 * Wraps the meeting endpoints of the business server: account (login code, login, profile,
 * cancel), schedule and portal lists, create/info/share/join, in-meeting policies, member actions,
 * visibility reports and transcripts. Every call posts JSON to BaseUrl + "/api/v1/...", with the
 * account or meeting token as a bearer header, and unwraps the code/message/data envelope the same
 * way ReplayApi does. Host-resolution failures move on to the next base from
 * MeetingEndpointFallback, and the base that answered is preferred for the rest of the session.
 * Transport failures become code -1 MeetingApiExceptions; nonzero codes keep their code.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BrivoDor.Meeting;

public static partial class MeetingApi
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private static string? _preferredBase;

    /// <summary>业务服务器基址:环境变量 NORDELIX_BIZ_BASE 优先(自测/本机服务),否则生产域名。</summary>
    public static string BaseUrl => Setting("NORDELIX_BIZ_BASE", MeetingEndpointFallback.ProductionBizBase);

    /// <summary>会议网页基址(邀请链接、回放页):环境变量 NORDELIX_MEETING_WEB_BASE 优先。</summary>
    public static string WebBaseUrl => Setting("NORDELIX_MEETING_WEB_BASE", KeyCenter.MeetingWebUrl);

    public static string WebUrl(string meetingNo) => WebBaseUrl + "/m/" + (meetingNo ?? "").Trim();

    public static string ReplayUrl(PortalReplay replay) => MeetingPortalReplays.ReplayUrl(replay, WebBaseUrl);

    public static string ReplayUrl(PortalMeeting meeting) => MeetingLink.ResolveReplayUrl(meeting.ReplayUrl, WebBaseUrl);

    public static string ReplayUrl(MeetingInfo meeting) => MeetingLink.ResolveReplayUrl(meeting.ReplayUrl, WebBaseUrl);

    /// <summary>Unix 秒 → 本地 "HH:mm:ss";非正数为空串。</summary>
    public static string FormatClock(long unixSeconds) =>
        unixSeconds <= 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("HH:mm:ss");

    private static string Setting(string name, string fallback)
    {
        var v = Environment.GetEnvironmentVariable(name);
        return MeetingEndpointFallback.NormalizeBase(string.IsNullOrWhiteSpace(v) ? fallback : v);
    }

    // ---- records ----

    public sealed record MeetingInfo(
        string MeetingNo, string Title, string HostName, string Status, int MaxParticipants, int ParticipantCount,
        long ScheduledStart, long StartedAt, long EndAt, bool AutoEnd, int DurationMinutes, int ExtendedMinutes,
        long MaxEndAt, long ServerTime, long EndedAt, bool IsHost, string RoomNo, string ReplayUrl, string Kind,
        bool Joinable)
    {
        public string DisplayNo => RoomNo.Length > 0 ? RoomNo : MeetingNo;
        public bool IsClass => Kind == ScheduleMapper.KindClass;
    }

    public sealed record LiveKitInfo(string Url, string Token, string Room);

    public sealed record MeetingJoin(
        MeetingInfo Meeting, string Token, string SessionId, uint Uid, string Name, string Role, LiveKitInfo? LiveKit,
        long UserId, string WsUrl, ParticipantDevice? Device, bool MicLocked, bool MicCanSpeak, bool Recording,
        bool Captions, MeetingRolePolicy? RolePolicy, RoomCapabilities? Capabilities, bool AllowMultiDevice,
        RoomContext? Room);

    public sealed record ClassRating(string ParticipantId, string LessonId, long StartTime, long EndTime, bool CanRate);

    public sealed record ClassJoin(
        MeetingInfo Meeting, string RoomId, uint Uid, bool IsHost, string Name, string HostName, string RoomToken,
        string SessionId, long ClassEndAt, LiveKitInfo? LiveKit, string ConferenceNo, RoomCapabilities Capabilities,
        ClassRating? Rating, RoomContext? Room);

    public sealed record CreatedMeeting(string MeetingNo, string Title, long ScheduledStart, int DurationMinutes, bool Instant, string RoomNo)
    {
        public string DisplayNo => RoomNo.Length > 0 ? RoomNo : MeetingNo;
    }

    public sealed record MeetingShare(string Url, string Text);

    public sealed record MeetingRolePolicy(string SelfRole, bool CanReclaim, bool Recording, bool Captions, bool AllowMultiDevice,
        bool IsCreator, IReadOnlyDictionary<string, string> Roles)
    {
        public bool IsManager => SelfRole is "host" or "admin";

        /// <summary>The role the policy lists for a user id; null when the user is not listed.</summary>
        public string? RoleOf(long userId) => Roles.TryGetValue(userId.ToString(), out var role) ? role : null;
    }

    public sealed record MeetingMicPolicy(string Mode, bool Locked, bool CanSpeak);

    public sealed record MeetingVideoPolicy(bool Enabled, bool Standby);

    public sealed record VisibilityResult(bool Ended, bool Unsupported, MeetingVideoPolicy Policy);

    public sealed record MeetingTranscriptLine(string MsgId, int Uid, string Name, string Text, bool Final, long At, string AtText);

    public sealed record CodeSent(int Cooldown, int TtlSeconds);

    public sealed record MeetingUser(string Id, string Phone, string DisplayName);

    public sealed record LoginResult(string Token, bool Registered, MeetingUser User);

    public sealed record MeetingContact(string ImageUrl, string Text);

    public sealed record MeetingPortal(
        IReadOnlyList<PortalMeeting> Upcoming, IReadOnlyList<PortalMeeting> Hosted,
        IReadOnlyList<PortalMeeting> Joined, IReadOnlyList<PortalReplay> Replays);

    // ---- account ----

    public static async Task<CodeSent> SendLoginCodeAsync(string phone, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/auth/code", null, new { phone, purpose = "login" }, ct);
        return ParseCodeSent(doc.RootElement);
    }

    public static async Task<LoginResult> LoginByCodeAsync(string phone, string code, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/auth/login", null, new { phone, code }, ct);
        var d = doc.RootElement;
        return new LoginResult(JsonHelp.Str(d, "token"), JsonHelp.Bool(d, "registered"), ParseUser(JsonHelp.Obj(d, "user")));
    }

    public static async Task<MeetingUser> MeAsync(string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/auth/me", token, new { }, ct);
        return ParseUser(doc.RootElement);
    }

    public static async Task UpdateProfileAsync(string token, string displayName, CancellationToken ct = default)
    {
        using var _ = await PostAsync("/api/v1/auth/profile", token, new { displayName }, ct);
    }

    public static async Task<CodeSent> SendCancelCodeAsync(string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/auth/code", token, new { purpose = "cancel" }, ct);
        return ParseCodeSent(doc.RootElement);
    }

    public static async Task CancelAccountAsync(string token, string code, CancellationToken ct = default)
    {
        using var _ = await PostAsync("/api/v1/auth/cancel", token, new { code }, ct);
    }

    public static async Task<MeetingContact> GetContactAsync(CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/contact", null, new { }, ct);
        return new MeetingContact(JsonHelp.Str(doc.RootElement, "imageUrl"), JsonHelp.Str(doc.RootElement, "text"));
    }

    // ---- lists ----

    public static async Task<ScheduleResult> GetScheduleAsync(string token, long from, long to, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/schedule/list", token, new { from, to }, ct);
        return ScheduleMapper.Parse(doc.RootElement);
    }

    public static async Task<MeetingPortal> GetPortalAsync(string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/portal", token, new { }, ct);
        var d = doc.RootElement;
        return new MeetingPortal(MeetingPortalMeetings.Parse(d, "upcoming"), MeetingPortalMeetings.Parse(d, "hosted"),
            MeetingPortalMeetings.Parse(d, "joined"), MeetingPortalReplays.Parse(d));
    }

    public static async Task HideReplayAsync(string meetingNo, string token, CancellationToken ct = default)
    {
        using var _ = await PostAsync("/api/v1/meeting/replay/hide", token, new { meetingNo }, ct);
    }

    // ---- meetings ----

    public static async Task<CreatedMeeting> CreateMeetingAsync(string token, string title, bool instant,
        long? startAt, int durationMinutes, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/create", token, new { title, instant, startAt, durationMinutes }, ct);
        var d = doc.RootElement;
        return new CreatedMeeting(JsonHelp.Str(d, "meetingNo"), JsonHelp.Str(d, "title"), JsonHelp.Long(d, "scheduledStart"),
            JsonHelp.Int(d, "durationMinutes"), JsonHelp.Bool(d, "instant"), JsonHelp.Str(d, "roomNo"));
    }

    public static async Task<MeetingInfo> GetInfoAsync(string meetingNo, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/info", null, new { meetingNo }, ct);
        return ParseInfo(doc.RootElement);
    }

    public static async Task<MeetingShare> GetShareAsync(string meetingNo, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/share", null, new { meetingNo }, ct);
        return new MeetingShare(JsonHelp.Str(doc.RootElement, "url"), JsonHelp.Str(doc.RootElement, "text"));
    }

    public static async Task<ClassJoin> JoinClassAsync(string meetingNo, string name, string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/class/join", token, new { meetingNo, name }, ct);
        var d = doc.RootElement;
        var info = ParseInfo(JsonHelp.Obj(d, "meeting"));
        var uid = (uint)Math.Max(0, JsonHelp.Long(d, "uid"));
        var isHost = JsonHelp.Bool(d, "isHost");
        var rating = JsonHelp.Obj(d, "rating");
        return new ClassJoin(info, JsonHelp.Str(d, "roomId"), uid, isHost, JsonHelp.Str(d, "name"),
            JsonHelp.Str(d, "hostName"), JsonHelp.Str(d, "roomToken"), JsonHelp.Str(d, "sessionId"),
            JsonHelp.Long(d, "classEndAt"), ParseLiveKit(d), JsonHelp.Str(d, "conferenceNo"),
            RoomCapabilities.Parse(JsonHelp.Obj(d, "capabilities"), RoomCapabilities.Classroom),
            rating.ValueKind == JsonValueKind.Object
                ? new ClassRating(JsonHelp.Str(rating, "participantId"), JsonHelp.Str(rating, "lessonId"),
                    JsonHelp.Long(rating, "startTime"), JsonHelp.Long(rating, "endTime"), JsonHelp.Bool(rating, "canRate"))
                : null,
            RoomContext.ParseOrFallback(JsonHelp.Obj(d, "room"), info.MeetingNo, "class", 0, uid.ToString(),
                isHost ? "host" : "participant", JsonHelp.Str(d, "name")));
    }

    /// <summary>Joins the meeting with the account token.</summary>
    public static async Task<MeetingJoin> JoinAsync(string meetingNo, string name, string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/join", token, new { meetingNo, name }, ct);
        var d = doc.RootElement;
        var info = ParseInfo(JsonHelp.Obj(d, "meeting"));
        var uid = (uint)Math.Max(0, JsonHelp.Long(d, "uid"));
        var role = JsonHelp.Str(d, "role") is { Length: > 0 } r ? r : "participant";
        var caps = JsonHelp.Obj(d, "capabilities");
        return new MeetingJoin(info, JsonHelp.Str(d, "token"), JsonHelp.Str(d, "sessionId"), uid, JsonHelp.Str(d, "name"),
            role, ParseLiveKit(d), JsonHelp.Long(d, "userId"), JsonHelp.Str(d, "wsUrl"),
            ParticipantDevice.FromMetadata(JsonHelp.Str(d, "metadata")), JsonHelp.Bool(d, "micLocked"),
            JsonHelp.BoolOrNull(d, "micCanSpeak") ?? true, JsonHelp.Bool(d, "recording"), JsonHelp.Bool(d, "captions"),
            ParseRolePolicy(JsonHelp.Obj(d, "rolePolicy")),
            caps.ValueKind == JsonValueKind.Object ? RoomCapabilities.Parse(caps, RoomCapabilities.Meeting) : null,
            JsonHelp.Bool(d, "allowMultiDevice"),
            RoomContext.ParseOrFallback(JsonHelp.Obj(d, "room"), info.MeetingNo, "meeting", JsonHelp.Long(d, "userId"), uid.ToString(), role, JsonHelp.Str(d, "name")));
    }

    public static async Task<long> ExtendAsync(string meetingNo, string token, long fromEndAt, int minutes, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/extend", token, new { meetingNo, fromEndAt, minutes }, ct);
        return JsonHelp.Long(doc.RootElement, "endAt");
    }

    public static async Task EndMeetingAsync(string meetingNo, string token, CancellationToken ct = default)
    {
        using var _ = await PostAsync("/api/v1/meeting/end", token, new { meetingNo }, ct);
    }

    public static async Task<bool> ClaimHostAsync(string meetingNo, string sessionId, string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/claim-host", token, new { meetingNo, sessionId }, ct);
        return JsonHelp.Bool(doc.RootElement, "ok");
    }

    // ---- in-meeting ----

    public static async Task MemberActionAsync(string meetingNo, string token, string action, string target = "",
        string text = "", string requestId = "", CancellationToken ct = default)
    {
        using var _ = await PostAsync("/api/v1/meeting/member-action", token, new { meetingNo, action, target, text, requestId }, ct);
    }

    public static async Task InterruptScreenShareAsync(string meetingNo, string token, CancellationToken ct = default)
    {
        using var _ = await PostAsync("/api/v1/meeting/share/interrupt", token, new { meetingNo }, ct);
    }

    public static async Task SetMicPolicyAsync(string meetingNo, string token, string mode, CancellationToken ct = default)
    {
        using var _ = await PostAsync("/api/v1/meeting/mic-policy/set", token, new { meetingNo, mode }, ct);
    }

    /// <summary>Only the flags given are sent; a null flag leaves the server's value unchanged.</summary>
    public static async Task SetMediaPolicyAsync(string meetingNo, string token, bool? allowMultiDevice = null,
        bool? recordingEnabled = null, bool? builtinCaptionsEnabled = null, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object> { ["meetingNo"] = meetingNo };
        if (allowMultiDevice is bool multi) body["allowMultiDevice"] = multi;
        if (recordingEnabled is bool recording) body["recordingEnabled"] = recording;
        if (builtinCaptionsEnabled is bool captions) body["builtinCaptionsEnabled"] = captions;
        using var _ = await PostAsync("/api/v1/meeting/media-policy/set", token, body, ct);
    }

    public static async Task<MeetingRolePolicy?> GetRolePolicyAsync(string meetingNo, string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/role-policy", token, new { meetingNo }, ct);
        return ParseRolePolicy(doc.RootElement);
    }

    public static async Task<MeetingMicPolicy?> GetMicPolicyAsync(string meetingNo, string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/mic-policy", token, new { meetingNo }, ct);
        return ParseMicPolicy(doc.RootElement);
    }

    /// <summary>Never throws: a failed poll reads as "not ended, supported, video on".</summary>
    public static async Task<VisibilityResult> GetVideoPolicyAsync(string meetingNo, string token, CancellationToken ct = default)
        => await VisibilityAsync("/api/v1/meeting/video-policy", token, new { meetingNo }, ct);

    public static async Task<VisibilityResult> ReportVisibilityAsync(string meetingNo, string token, List<string> visible,
        bool cameraOn, bool windowVisible = true, bool collapsed = false, CancellationToken ct = default)
        => await VisibilityAsync("/api/v1/meeting/visibility", token, new { meetingNo, visible, cameraOn, windowVisible, collapsed }, ct);

    public static async Task<List<MeetingTranscriptLine>> GetTranscriptAsync(string meetingNo, string token, CancellationToken ct = default)
    {
        using var doc = await PostAsync("/api/v1/meeting/transcript", token, new { meetingNo }, ct);
        return JsonHelp.Arr(doc.RootElement, "lines").ConvertAll(l => new MeetingTranscriptLine(
            JsonHelp.Str(l, "msgId"), JsonHelp.Int(l, "uid"), JsonHelp.Str(l, "name"), JsonHelp.Str(l, "text"),
            JsonHelp.Bool(l, "final"), JsonHelp.Long(l, "at"), JsonHelp.Str(l, "atText")));
    }

    /// <summary>Asks the server to keep recording on; null when the request fails.</summary>
    public static Task<bool?> RecordingEnsureAsync(string meetingNo, string token, CancellationToken ct = default)
        => EnsureAsync("/api/v1/meeting/recording/ensure", meetingNo, token, "recording", ct);

    /// <summary>Asks the server to keep captions on; null when the request fails.</summary>
    public static Task<bool?> AsrEnsureAsync(string meetingNo, string token, CancellationToken ct = default)
        => EnsureAsync("/api/v1/meeting/asr/ensure", meetingNo, token, "captions", ct);

    // ---- parsing ----

    public static MeetingRolePolicy? ParseRolePolicy(JsonElement o)
    {
        var role = JsonHelp.Str(o, "selfRole");
        if (!RoomContext.IsKnownRole(role)) return null;
        var roles = new Dictionary<string, string>(StringComparer.Ordinal);
        var listed = JsonHelp.Obj(o, "roles");
        if (listed.ValueKind == JsonValueKind.Object)
            foreach (var member in listed.EnumerateObject())
                if (member.Value.ValueKind == JsonValueKind.String && RoomContext.IsKnownRole(member.Value.GetString()!))
                    roles[member.Name] = member.Value.GetString()!;
        return new MeetingRolePolicy(role, JsonHelp.Bool(o, "canReclaim"), JsonHelp.Bool(o, "recording"),
            JsonHelp.Bool(o, "captions"), JsonHelp.Bool(o, "allowMultiDevice"), JsonHelp.Bool(o, "isCreator"), roles);
    }

    public static MeetingMicPolicy ParseMicPolicy(JsonElement o) =>
        new(JsonHelp.Str(o, "mode"), JsonHelp.Bool(o, "locked"), JsonHelp.BoolOrNull(o, "canSpeak") ?? true);

    public static MeetingVideoPolicy ParseVideoPolicy(JsonElement o) =>
        new(JsonHelp.BoolOrNull(o, "enabled") ?? true, JsonHelp.Bool(o, "standby"));

    private static MeetingInfo ParseInfo(JsonElement d) => new(
        JsonHelp.Str(d, "meetingNo"), JsonHelp.Str(d, "title"), JsonHelp.Str(d, "hostName"), JsonHelp.Str(d, "status"),
        JsonHelp.Int(d, "maxParticipants"), JsonHelp.Int(d, "participantCount"), JsonHelp.Long(d, "scheduledStart"),
        JsonHelp.Long(d, "startedAt"), JsonHelp.Long(d, "endAt"), JsonHelp.Bool(d, "autoEnd"),
        JsonHelp.Int(d, "durationMinutes"), JsonHelp.Int(d, "extendedMinutes"), JsonHelp.Long(d, "maxEndAt"),
        JsonHelp.Long(d, "serverTime"), JsonHelp.Long(d, "endedAt"), JsonHelp.Bool(d, "isHost"), JsonHelp.Str(d, "roomNo"),
        JsonHelp.Str(d, "replayUrl"), JsonHelp.Str(d, "kind") is { Length: > 0 } k ? k : ScheduleMapper.KindMeeting,
        JsonHelp.Bool(d, "joinable"));

    private static LiveKitInfo? ParseLiveKit(JsonElement d)
    {
        var lk = JsonHelp.Obj(d, "liveKit");
        var url = JsonHelp.Str(lk, "url");
        var token = JsonHelp.Str(lk, "token");
        return url.Length > 0 && token.Length > 0 ? new LiveKitInfo(url, token, JsonHelp.Str(lk, "room")) : null;
    }

    private static MeetingUser ParseUser(JsonElement u) =>
        new(JsonHelp.Str(u, "id"), JsonHelp.Str(u, "phone"), JsonHelp.Str(u, "displayName"));

    private static CodeSent ParseCodeSent(JsonElement d) =>
        new(JsonHelp.Int(d, "cooldown"), JsonHelp.Int(d, "ttlSeconds"));

    private static async Task<VisibilityResult> VisibilityAsync(string path, string token, object payload, CancellationToken ct)
    {
        try
        {
            using var doc = await PostAsync(path, token, payload, ct);
            var d = doc.RootElement;
            return new VisibilityResult(JsonHelp.Bool(d, "ended"), JsonHelp.Bool(d, "unsupported"), ParseVideoPolicy(JsonHelp.Obj(d, "policy")));
        }
        catch (MeetingApiException ex)
        {
            NordeLix.NordeLixLog.D($"meeting visibility failed: path={path} code={ex.Code} {ex.Message}");
            return new VisibilityResult(false, false, new MeetingVideoPolicy(true, false));
        }
    }

    private static async Task<bool?> EnsureAsync(string path, string meetingNo, string token, string key, CancellationToken ct)
    {
        try
        {
            using var doc = await PostAsync(path, token, new { meetingNo }, ct);
            return JsonHelp.BoolOrNull(doc.RootElement, key);
        }
        catch (MeetingApiException ex)
        {
            NordeLix.NordeLixLog.D($"meeting ensure failed: path={path} code={ex.Code} {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Tries each candidate base in order; only a host-resolution failure moves on to the next one.
    /// The base that answered becomes the preferred one.
    /// </summary>
    internal static async Task<JsonDocument> PostAsync(string path, string? token, object payload, CancellationToken ct)
    {
        var bases = MeetingEndpointFallback.CandidateBases(BaseUrl, path, _preferredBase);
        string body = "";
        int status = 0;
        for (var i = 0; i < bases.Count; i++)
        {
            try
            {
                var client = NordeLix.NordeLixApi.MakeSession();
                using var req = new HttpRequestMessage(HttpMethod.Post, bases[i] + path)
                {
                    Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
                };
                if (!string.IsNullOrWhiteSpace(token))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(Timeout);
                using var resp = await client.SendAsync(req, cts.Token);
                status = (int)resp.StatusCode;
                body = await resp.Content.ReadAsStringAsync(cts.Token);
                _preferredBase = bases[i];
                break;
            }
            catch (OperationCanceledException ex)
            {
                throw new MeetingApiException(ct.IsCancellationRequested ? "请求已取消" : "请求超时,请稍后重试", ex);
            }
            catch (Exception ex)
            {
                if (i + 1 < bases.Count && MeetingEndpointFallback.IsHostResolutionFailure(ex)) continue;
                throw new MeetingApiException(MeetingEndpointFallback.HostFailureMessage(bases[i], ex), ex);
            }
        }

        try
        {
            using var env = JsonDocument.Parse(body);
            var root = env.RootElement;
            var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : -1;
            if (code != 0)
            {
                var message = JsonHelp.Str(root, "message");
                throw new MeetingApiException(code, string.IsNullOrWhiteSpace(message) ? $"请求失败({code})" : message);
            }
            var data = root.TryGetProperty("data", out var dv) && dv.ValueKind == JsonValueKind.Object ? dv.GetRawText() : "{}";
            return JsonDocument.Parse(data);
        }
        catch (JsonException ex)
        {
            throw new MeetingApiException(0, "业务服务器响应异常(HTTP " + status + ")", ex);
        }
    }
}
