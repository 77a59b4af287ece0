/*
 * Talks to the business server for the home window: joining a room, resolving a short link into
 * lesson details, and posting generic JSON requests. Each request wraps connection failures and
 * non-JSON bodies as InvalidOperationException and raises nonzero business codes as
 * BizApiException. Responses share one envelope of code, message and data. That envelope is read
 * through TryGetData and lenient helpers that accept numbers or numeric strings and return 0,
 * false, null or a fallback when a key is missing. Two preview methods fill the replay, schedule
 * and to-do lists with fixed sample rows and mark the window as signed in, with no network calls.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NordeLix;
using BrivoDor.Meeting;

namespace BrivoDor;

public partial class HomeWindow : Window
{
    // ── 验证入会：直接调业务接口 /api/v1/join ─
    private static async Task<JoinResult> ValidateJoinAsync(string roomId, uint uid, Role role, bool confirmKick,
        string userName = "", string shortCode = "")
    {
        string raw;
        try
        {
            // The HTTP status is not checked here; the body is always read and its code field
            // alone decides success or failure below.
            var http = NordeLix.NordeLixApi.MakeSession();
            var body = new
            {
                roomId, uid, role = RoleWire.Name(role),
                confirmKick, deviceId = DeviceId(),
                platform = "windows", userName,
                appVersion = "0.3.64",
                deviceModel = DeviceMeta.DeviceModel(), osVersion = DeviceMeta.OsVersion(),
                code = shortCode,
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://vbizserver.example/api/v1/join")
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(body),
                    Encoding.UTF8, "application/json"),
            };
            // The Authorization header is added only when the meeting token is non-blank, so an
            // anonymous join sends no header at all.
            var meetingToken = MeetingTokenOrEnv();
            if (!string.IsNullOrWhiteSpace(meetingToken)) req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {meetingToken}");
            using var resp = await http.SendAsync(req);
            raw = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Only transport and read failures land here; the server's own error message is
            // handled after parsing.
            throw new InvalidOperationException("无法连接业务服务器: " + ex.Message);
        }
        try
        {
            // Only JsonException is caught around this block, so the BizApiException and
            // InvalidOperationException thrown inside it reach the caller unchanged.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (TryGetData(root, out var d))
            {
                // code=0 但 data.conflict=true：仍在通话中（多设备/重入）。优先级高于 roomToken 解析
                // ——这条响应仍会带一份 token，不能错当成成功继续入会。
                if (d.TryGetProperty("conflict", out var cf) && cf.GetBoolean())
                    return new JoinResult { Conflict = true };
                if (d.TryGetProperty("roomToken", out var tk))
                {
                    var token = tk.GetString();
                    // An empty roomToken counts as failure and falls through to the code check
                    // after this block.
                    if (!string.IsNullOrEmpty(token))
                    {
                        var session = d.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
                        var ce = d.TryGetProperty("classEndAt", out var c) ? c.GetInt64() : 0;
                        // livekit 三段（url/room/token）齐备才生效。
                        LiveKitClassroomInfo? livekit = null;
                        if (d.TryGetProperty("livekit", out var lk) && lk.ValueKind == JsonValueKind.Object)
                        {
                            var lkUrl = GetString(lk, "url")?.Trim() ?? "";
                            var lkRoom = GetString(lk, "room")?.Trim() ?? "";
                            var lkToken = GetString(lk, "token")?.Trim() ?? "";
                            // Any missing or whitespace-only part leaves livekit null rather than
                            // a half-filled connection.
                            if (lkUrl.Length > 0 && lkRoom.Length > 0 && lkToken.Length > 0)
                                livekit = new LiveKitClassroomInfo(lkUrl, lkRoom, lkToken);
                        }
                        // 服务器返回的 uid；缺省为 0，房间身份回落本地 uid。
                        var parsedUid = (uint)(d.TryGetProperty("uid", out var u)
                            && u.TryGetInt32(out var resolvedUid) ? Math.Max(0, resolvedUid) : 0);
                        // A userId that is not a whole number leaves parsedUserId at 0 while the
                        // raw text is still returned in UserId.
                        var userId = GetString(d, "userId")?.Trim() ?? "";
                        _ = long.TryParse(userId, out var parsedUserId);
                        var roleText = GetString(d, "role")?.Trim() ?? "";
                        // The server's role wins; without it the local role decides, Host giving
                        // "host" and anything else "participant".
                        var bizRole = roleText.Length > 0 ? roleText
                            : role == Role.Host ? "host" : "participant";
                        // The identity is a prefix from the role plus the server uid, or the local
                        // uid when the server sent 0. For example, role "Host", server uid 0 and
                        // local uid 42 give "host-42".
                        RoomContext? room = d.TryGetProperty("room", out var bizRoom)
                            ? RoomContext.ParseOrFallback(
                                bizRoom, roomId, "class", parsedUserId, (string.Equals(bizRole, "host", StringComparison.OrdinalIgnoreCase) ? "host-" : "participant-") + (parsedUid > 0 ? parsedUid : uid).ToString(), bizRole,
                                userName, RoomFeatures.Classroom)
                            : null;
                        return new JoinResult
                        {
                            RoomToken = token,
                            LiveKit = livekit,
                            Room = room,
                            SessionId = session ?? "",
                            Uid = parsedUid,
                            ClassEndAt = ce,
                            UserId = userId,
                            UserRole = GetString(d, "userRole")?.Trim() ?? "",
                            UserToken = GetString(d, "userToken")?.Trim() ?? "",
                            UserTokenExp = GetLong(d, "userTokenExp"),
                        };
                    }
                }
            }
            // Reached when code is nonzero, data is missing or not an object, or the token is
            // absent. If code is 0 in that last case, the message is thrown as a plain
            // InvalidOperationException.
            throw EnvelopeFailure(root, "验证失败");
        }
        catch (JsonException)
        {
            // The raw body is put into the message so the caller can show what the server actually
            // sent.
            throw new InvalidOperationException("业务服务器响应异常: " + raw);
        }
    }

    // ── 短码解析：GET /rtc/s/{code} ───────────────────────

    private static async Task<ResolvedLink> ResolveShortAsync(string code)
    {
        HttpStatusCode status;
        string raw;
        try
        {
            var http = NordeLix.NordeLixApi.MakeSession();
            // EscapeDataString keeps characters such as "/" or "?" in the code inside one path
            // segment.
            using var resp = await http.GetAsync("https://vbizserver.example/rtc/s/" + Uri.EscapeDataString(code));
            // The status is kept only for the non-JSON branch below.
            status = resp.StatusCode;
            raw = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("无法连接业务服务器: " + ex.Message);
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (TryGetData(doc.RootElement, out var d))
                return ParseResolvedData(d);
            throw EnvelopeFailure(doc.RootElement, "解析失败");
        }
        catch (JsonException)
        {
            // web/mobile 对齐：HTTP 非 2xx 且 body 不是 JSON 时提示 HTTP 状态码，别冤枉「服务器响应异常」
            if ((int)status >= 400) throw new InvalidOperationException($"业务服务器异常(HTTP {(int)status})");
            // Covers non-JSON bodies on statuses below 400.
            throw new InvalidOperationException("业务服务器响应异常: " + raw);
        }
    }

    private static ResolvedLink ParseResolvedData(JsonElement d)
    {
        // Missing string fields become empty strings, and missing times become 0 through GetLong,
        // so a 0 time means the server sent none.
        var link = new ResolvedLink
        {
            Server = GetString(d, "server") ?? "https://vbizserver.example",
            RoomId = GetString(d, "roomId") ?? "",
            Role = GetString(d, "role") ?? "",
            LessonId = GetString(d, "lessonId") ?? "",
            ParticipantId = GetString(d, "participantId") ?? "",
            Code = GetString(d, "code") ?? "",
            SkuName = GetString(d, "skuName") ?? "",
            HostName = GetString(d, "hostName") ?? "",
            StartTime = GetLong(d, "startTime"),
            EndTime = GetLong(d, "endTime"),
            ExpireTime = GetLong(d, "expireTime"),
            PreTime = GetLong(d, "preTime"),
            DelayTime = GetLong(d, "delayTime"),
        };
        // classEndAt 缺省时回落 endTime。
        var ce = GetLong(d, "classEndAt");
        // A classEndAt of 0 or less counts as absent.
        link.ClassEndAt = ce > 0 ? ce : GetLong(d, "endTime");
        var jd = GetLong(d, "joinDeadline");
        // Without joinDeadline, the deadline is the later of endTime plus delayTime minutes,
        // converted to seconds, and the class end. For example, endTime 1000, delayTime 10 and
        // classEndAt 1300 give max(1600, 1300) = 1600.
        link.JoinDeadline = jd > 0 ? jd : Math.Max(
            GetLong(d, "endTime") + GetLong(d, "delayTime") * 60,
            GetLong(d, "classEndAt") > 0 ? GetLong(d, "classEndAt") : GetLong(d, "endTime"));
        return link;
    }

    // ── 通用 JSON POST ────────────────────────────────────

    private static async Task<JsonDocument> PostJsonRootAsync(string path, object payload)
    {
        string raw;
        try
        {
            var http = NordeLix.NordeLixApi.MakeSession();
            using var body = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // The path is appended to the base address as given, so it must start with "/".
            using var resp = await http.PostAsync("https://vbizserver.example" + path, body);
            raw = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("无法连接业务服务器: " + ex.Message);
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // A response without a code field is never treated as success, even when it parses:
            // the fallback 1 stands for a missing or unreadable code.
            if (GetInt(root, "code", 1) == 0)
                return JsonDocument.Parse(root.GetRawText());
            throw EnvelopeFailure(root, "请求失败");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("业务服务器响应异常: " + raw);
        }
    }

    // ── JSON 读取辅助 ─────────────────────────────────────

    private static bool TryGetData(JsonElement root, out JsonElement data)
    {
        data = default;
        // Success needs both code 0 and data as a JSON object; a data value that is an array or
        // null fails.
        if (root.TryGetProperty("code", out var c) && c.GetInt32() == 0
            && root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
        {
            data = d;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The failure a non-success envelope stands for. A nonzero code keeps its value in
    /// BizApiException so callers can branch on it (非 0 code 携带具体业务错误码上抛); a missing or
    /// zero code gives a plain InvalidOperationException. The message falls back to the given text
    /// when none is sent.
    /// </summary>
    private static Exception EnvelopeFailure(JsonElement root, string fallbackMessage)
    {
        var code = GetInt(root, "code", 0);
        var msg = ErrorMsg(root) ?? fallbackMessage;
        return code != 0 ? new BizApiException(code, msg) : new InvalidOperationException(msg);
    }

    private static string? ErrorMsg(JsonElement root)
        => root.TryGetProperty("message", out var m) ? m.GetString() : null;

    private static string? GetString(JsonElement o, string key)
    {
        // A missing key gives null, which callers turn into "" or a default with ??.
        if (!o.TryGetProperty(key, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Null) return null;
        // 兜底与 web/mobile 一致：服务端时间戳若是数字而非字符串，按原样串回，避免卡片里成空白
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
    }

    private static int GetInt(JsonElement o, string key, int fallback)
    {
        if (o.TryGetProperty(key, out var v))
        {
            // A fractional or out-of-range number fails TryGetInt32 and falls through to the
            // fallback.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j)) return j;
        }
        return fallback;
    }

    private static long GetLong(JsonElement o, string key)
    {
        if (o.TryGetProperty(key, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number) return v.GetInt64();
            // Numeric strings such as "1789000000" are accepted the same as numbers, and anything
            // unparsable gives 0.
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var j)) return j;
        }
        return 0;
    }

    private static bool GetBool(JsonElement o, string key)
    {
        if (!o.TryGetProperty(key, out var v)) return false;
        // Accepts JSON booleans, nonzero integers, and the strings "1", "true" and "True"; every
        // other value, including "TRUE", is false.
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => v.TryGetInt32(out var i) && i != 0,
            JsonValueKind.String => v.GetString() == "1" || v.GetString() == "true" || v.GetString() == "True",
            _ => false,
        };
    }

    // ── 开发预览：进程内置「已登录」结构态 ─────────────────

    internal void PreviewReplayTab(IEnumerable<ReplayItem> items, string? error = null)
    {
        // The caller's items replace the personal replay list, while the meeting replay list
        // always gets the same two fixed rows.
        _replayItems.Clear();
        foreach (var item in items) _replayItems.Add(item);
        // 预览固定返回值含回放会议。
        _meetingReplayItems.Clear();
        _meetingReplayItems.Add(MeetingReplayRow.FromServer(new PortalReplay(
            "386826860", "386826860", "产品周会", "ended",
            1789030000L, 1788997000L, 1788990000L, 2, 2292000, true,
            "https://v.example/m/386826860/replay")
        { HostName = "王主持人", ParticipantCount = 6 }));
        _meetingReplayItems.Add(MeetingReplayRow.FromServer(new PortalReplay(
            "554807000", "554807000", "教研组周会", "ended",
            1788800000L, 1788790000L, 1788780000L, 1, 1830000, true,
            "https://v.example/m/554807000/replay")
        { HostName = "李老师", ParticipantCount = 3 }));
        // The load state is set directly because no request runs in preview.
        _meetingReplayState = MeetingReplayLoadState.Ready;
        ShowPage(HomePage.Replay);
        _previewLoggedIn = true; _previewName = "王主持人"; UpdateIdentityUi();
        ReplayHint.Text = "用户 st199 上过的课 · 换设备登录同一用户看到的是同一份";
        ReplayStatus.Text = "";
        // The error row is only made visible here; with no error its visibility is left as it was.
        if (!string.IsNullOrEmpty(error))
        {
            ReplayErrorText.Text = error;
            ReplayErrorRow.Visibility = Visibility.Visible;
        }
        // The list is rendered last, after both collections and the texts are filled in.
        RenderReplayList();
    }

    internal void PreviewHome()
    {
        _previewLoggedIn = true; _previewName = "王主持人"; _policyVersion = "2.9";
        VersionText.Text = "2.9";
        UpdateIdentityUi(); UpdateSideDate();
        var now = Now;
        // Each helper turns an hour and minute on the day of now into Unix seconds, so TodayAt(13,
        // 16) is 13:16 on that day and TomorrowAt(9, 0) is 09:00 the next day.
        long TodayAt(int h, int m) => new DateTimeOffset(now.Date.AddHours(h).AddMinutes(m)).ToUnixTimeSeconds();
        long TomorrowAt(int h, int m) => new DateTimeOffset(now.Date.AddDays(1).AddHours(h).AddMinutes(m)).ToUnixTimeSeconds();
        var today = new List<ScheduleItem>
        {
            new() { Title = "牛顿定律与能量探秘", Tag = "会议", Icon = "class", Meta = "13:16 · 王主持人", Live = true, SortTs = TodayAt(13, 16) },
            new() { Title = "阿根廷预定的会议", Tag = "会议", Icon = "meeting", IsMeeting = true, Meta = "17:30–18:00 · 386 826 860", MeetingNo = "386826860", SortTs = TodayAt(17, 30) },
        };
        var tomorrow = new List<ScheduleItem>
        {
            new() { Title = "教研组周会", Tag = "会议", Icon = "meeting", IsMeeting = true, Meta = "09:00–10:00 · 554 807 000", MeetingNo = "554807000", SortTs = TomorrowAt(9, 0) },
        };
        SideTodayList.ItemsSource = today;
        SideTomorrowList.ItemsSource = tomorrow;
        SideTodayLabel.Visibility = SideTodayList.Visibility = Visibility.Visible;
        SideTomorrowLabel.Visibility = SideTomorrowList.Visibility = Visibility.Visible;
        SideEmpty.Visibility = Visibility.Collapsed;
        // These status texts are fixed strings and are not counted from the lists above.
        SideStatusText.Text = "今日 3 项安排 · 1 项进行中";
        // 「近期」= 今天 + 明天合并，不再分节。
        AllScheduleList.ItemsSource = today.Concat(tomorrow).ToList();
        AllScheduleEmpty.Visibility = Visibility.Collapsed;
        GreetSub.Text = $"{now.Month}月{now.Day}日 {WeekdayText(now)} · 今天 3 场会议";
        // DurationMs 单位是毫秒。
        _replayItems.Clear();
        // 172_000 ms is 172 seconds, that is 2 min 52 s, and 5_305_000 ms is 88 min 25 s.
        _replayItems.Add(ReplayItem.FromServer(new ReplayAvailability
        {
            RoomId = "r-1", LessonId = "9001", SkuName = "牛顿定律与能量探秘", Status = "ok", PlayableTiles = 3,
            Role = "PARTICIPANT", UserId = "st199", Uid = 100092, LastJoinAt = 1789000000,
            DurationMs = 172_000, ReplayUrl = "https://v.example/replay/r-1", CanHide = true,
        }));
        _replayItems.Add(ReplayItem.FromServer(new ReplayAvailability
        {
            RoomId = "r-2", LessonId = "9002", SkuName = "电磁感应 · 第 3 课时", Status = "ok", PlayableTiles = 2,
            Role = "PARTICIPANT", UserId = "st199", Uid = 100092, LastJoinAt = 1788900000,
            DurationMs = 5_305_000, ReplayUrl = "https://v.example/replay/r-2", CanHide = true,
        }));
        _replayItems.Add(ReplayItem.FromServer(new ReplayAvailability
        {
            RoomId = "r-3", LessonId = "9003", SkuName = "教研组周会", Status = "ok", PlayableTiles = 2,
            Role = "HOST", UserId = "st199", LastJoinAt = 1788800000,
            DurationMs = 2_292_000, HostName = "王主持人", ReplayUrl = "https://v.example/replay/r-3", CanHide = true,
        }));
        RenderReplayList();
        // SetSideTodos must run before UpdateTodoSection so the section reflects these two items.
        SetSideTodos(new List<TodoItem>
        {
            new() { LessonId = "9001", SkuName = "热力学第一定律", State = 1, TimeText = "19:00 - 19:45", StartTs = TodayAt(19, 0), EndTs = TodayAt(19, 45) },
            new() { LessonId = "9002", SkuName = "动量守恒 · 习题课", State = 2, TimeText = "14:20 - 15:05", StartTs = TodayAt(14, 20), EndTs = TodayAt(15, 5) },
        });
        UpdateTodoSection();
        TodoStatus.Text = "";
        // Setting ItemsSource to null empties the main to-do list while the side to-dos stay
        // filled.
        TodoList.ItemsSource = null;
        // The page is switched last, after every list and text is in place.
        ShowPage(HomePage.Home);
    }

}
