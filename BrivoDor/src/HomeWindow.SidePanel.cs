/*
 * Fills the home screen's side panel and lesson actions from server data: lesson lists become
 * to-do cards, schedule rows for a local day window are split into today and tomorrow, and one
 * portal response fills the meeting and replay lists. Each refresh holds a busy flag or a running
 * task, and a pending flag set while it runs triggers one more pass when it ends, so overlapping
 * timer and button refreshes collapse. Schedule and portal results are dropped if the stored
 * meeting token changed meanwhile, and three server codes clear that token. Entering a lesson
 * passes login, forced-update and policy checks, then derives a numeric uid from the lesson or
 * participant id. A config fetch overrides video sizes and compares the privacy policy version,
 * prompting re-consent at once or deferring it while a classroom is open.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Media3D;
using NordeLix;
using BrivoDor.Meeting;
using Grid = System.Windows.Controls.Grid;
using Control = System.Windows.Controls.Control;
using DockPanel = System.Windows.Controls.DockPanel;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using CheckBox = System.Windows.Controls.CheckBox;
using Slider = System.Windows.Controls.Slider;
using Image = System.Windows.Controls.Image;
using UserControl = System.Windows.Controls.UserControl;

namespace BrivoDor;

public partial class HomeWindow
{
    /// <summary>
    /// Posts for page 1 of lessons filtered by state and capped at limit. Parsing runs inside the
    /// using scope, so the JsonDocument is still alive while ParseLessonItems reads it.
    /// </summary>
    private static async Task<List<TodoItem>> FetchLessonsAsync(string meetingToken, int state, int limit)
    {
        using var doc = await PostJsonRootAsync("/api/v1/lessons", new { meetingToken, state, page = 1, limit });
        return ParseLessonItems(doc.RootElement);
    }

    /// <summary>
    /// Fills the side to-do card from two fetches (state 1, up to 30; state 2, up to 8). An empty
    /// or failing result shows the card's empty state, and the finally always releases the busy
    /// flag.
    /// </summary>
    private async Task RefreshSideTodoAsync()
    {
        if (!LoginSatisfied) return;
        // Overlapping calls are dropped outright, not queued, so a request made mid-flight does
        // nothing until the next call.
        if (_sideTodoBusy) return;
        // The token is read once, so both fetches use the same account even if the store changes
        // between them.
        var token = MeetingAccountStore.Token;
        _sideTodoBusy = true;
        try
        {
            if (string.IsNullOrEmpty(token))
            {
                SetSideTodos(Array.Empty<TodoItem>());
                return;
            }
            var pending = await FetchLessonsAsync(token, 1, 30);
            var toRate = await FetchLessonsAsync(token, 2, 8);
            // Up to three pending lessons come first, then up to two awaiting rating, cut to four
            // in total. Example: 5 pending and 4 to rate gives 3 + 2 = 5, and Take(4) keeps the 3
            // pending plus 1 to rate.
            var items = pending.Take(3).Concat(toRate.Take(2)).Take(4).ToList();
            SetSideTodos(items);
        }
        catch (Exception ex)
        {
            // Any failure empties the card. HandleTodoAuthFailure then inspects the exception, and
            // its return value is not used here.
            NordeLixLog.D("side todo failed: " + ex.Message);
            SetSideTodos(Array.Empty<TodoItem>());
            HandleTodoAuthFailure(ex);
        }
        finally
        {
            _sideTodoBusy = false;
        }
    }

    /// <summary>
    /// Timer handler: does nothing while the window is closed, hidden or minimized, or while login
    /// is not satisfied. It fires the refresh without awaiting so the tick returns at once.
    /// </summary>
    private void RefreshScheduleTick()
    {
        if (_closed || !IsVisible || WindowState == WindowState.Minimized) return;
        if (!LoginSatisfied) return;
        _ = RefreshScheduleAsync();
    }

    /// <summary>
    /// Gate in front of the schedule fetch. Without login or a token it clears the cached rows and
    /// redraws at once, so a logged-out panel shows empty. While a fetch runs it only sets the
    /// pending flag, so any number of calls during one fetch yield a single extra pass.
    /// </summary>
    private Task RefreshScheduleAsync(bool force = false)
    {
        if (!LoginSatisfied || string.IsNullOrEmpty(MeetingAccountStore.Token))
        {
            _sideSchedule = new List<ScheduleRow>();
            RebuildSideSchedule();
            return Task.CompletedTask;
        }
        if (_sideScheduleBusy)
        {
            _sideScheduleRefreshPending = true;
            return Task.CompletedTask;
        }
        return RefreshScheduleCoreAsync();
    }

    /// <summary>
    /// Loads schedule rows for the local day window around Now and replaces _sideSchedule. The
    /// finally redraws after every outcome, including the early return, and runs a queued pass.
    /// </summary>
    private async Task RefreshScheduleCoreAsync()
    {
        var token = MeetingAccountStore.Token;
        _sideScheduleBusy = true;
        try
        {
            // RebuildSideSchedule later keeps only the rows whose local start date is today or
            // tomorrow.
            var (from, to) = ScheduleMapper.LocalDayWindow(Now);
            var result = await MeetingApi.GetScheduleAsync(token, from, to);
            // A token change during the await means the result belongs to the old account, so it
            // is discarded and the previous rows are redrawn.
            if (MeetingAccountStore.Token != token) return;
            // When the class source is unavailable the returned rows are still used; the log notes
            // that only meeting rows came back.
            if (result.ClassUnavailable)
                NordeLixLog.D("schedule: 课表上游暂不可用(classStatus=unavailable),只显示会议行");
            _sideSchedule = result.Items.ToList();
            NordeLixLog.D($"schedule ok: items={result.Items.Count} classStatus={result.ClassStatus}");
        }
        catch (MeetingApiException ex) when (ex.Code is 50004 or 50005 or 50033)
        {
            // For these three codes the token is cleared and the schedule emptied, so later calls
            // stop at the no-token gate in RefreshScheduleAsync.
            NordeLixLog.D($"schedule: 账号不可用({ex.Code}),清本地 token");
            MeetingAccountStore.Clear();
            _sideSchedule = new List<ScheduleRow>();
        }
        catch (Exception ex)
        {
            // Other errors keep the last loaded rows, so a transient failure does not blank the
            // panel.
            NordeLixLog.D("schedule failed(保留上次日程): " + ex.Message);
        }
        finally
        {
            // Busy is cleared before the pending check so the re-entrant RefreshScheduleAsync call
            // below starts a fetch instead of queueing itself again.
            _sideScheduleBusy = false;
            RebuildSideSchedule();
            if (_sideScheduleRefreshPending)
            {
                // The flag is reset before the call, so a new overlap during that next fetch can
                // set it again.
                _sideScheduleRefreshPending = false;
                _ = RefreshScheduleAsync();
            }
        }
    }

    /// <summary>
    /// Binds null rather than an empty list, and shows the empty-state element exactly when the
    /// count is zero.
    /// </summary>
    private void SetSideTodos(IReadOnlyList<TodoItem> items)
    {
        SideTodoList.ItemsSource = items.Count > 0 ? items : null;
        SideTodoEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Guards run in order: local busy flags, the awaited login prompt, the forced-update block,
    /// then the stale-policy block. Only state 1 lessons go on to the enter request. A failed guard
    /// returns before _todoBusy is set, so nothing needs resetting.
    /// </summary>
    private async Task EnterLessonAsync(TodoItem item)
    {
        // _todoBusy blocks a second click during the request. _joining blocks entry while it is
        // set.
        if (_todoBusy || _joining) return;
        if (!await EnsureRequiredLoginAsync()) return;
        if (BlockedByForceUpdate("enterLesson")) return;
        // Entry stays blocked until PromptReconsent clears the stale flag after the user agrees.
        if (PrivacyConsentStore.PolicyStale)
        {
            TodoStatus.Text = "请先阅读并同意更新后的《隐私政策》";
            return;
        }
        // Non-pending lessons show their own status text, such as the rating label, or a fallback
        // message instead of entering.
        if (item.State != 1)
        {
            TodoStatus.Text = item.StatusText.Length > 0 ? item.StatusText : "仅待上课课程可进入";
            return;
        }
        var token = MeetingAccountStore.Token;
        // Checked after the login prompt, which may have produced a token. Without a token the
        // method stops silently.
        if (string.IsNullOrEmpty(token)) return;
        _todoBusy = true;
        TodoStatus.Text = "进入课程…";
        try
        {
            // The server resolves the lesson into a room, role, code and times. A response without
            // data is shown as a failure in the status line.
            using var doc = await PostJsonRootAsync("/api/v1/lessons/enter",
                new { meetingToken = token, lessonId = item.LessonId, startAt = item.StartTs, endAt = item.EndTs });
            if (!TryGetData(doc.RootElement, out var dataEl))
            {
                TodoStatus.Text = "进入课程失败";
                return;
            }
            var link = ParseResolvedData(dataEl);
            TodoStatus.Text = "";
            // Any role other than HOST joins as participant. The uid comes from the lesson id for
            // hosts and from the participant id otherwise, so re-entering the same lesson yields
            // the same uid.
            var role = link.Role == "HOST" ? Role.Host : Role.Participant;
            var selfUid = role == Role.Host ? HostUid(link.LessonId) : ParticipantUid(link.ParticipantId);
            // The card's names are used first. The host name falls back to the server's value when
            // the card has none.
            await JoinAndOpenAsync(link.RoomId, selfUid, role, item.SkuName,
                item.HostName.Length > 0 ? item.HostName : link.HostName, item.ParticipantName,
                link.ParticipantId, link.Code, link.JoinDeadline, link.LessonId, link.StartTime, link.EndTime);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("enter lesson failed: " + ex.Message);
            // Auth failures and expected join failures are not reported. Other failures go to the
            // error reporter with the lesson id. The status line shows a login hint for auth
            // failures and the raw exception message otherwise.
            var authFailed = HandleTodoAuthFailure(ex);
            if (!authFailed && !IsExpectedJoinFailure(ex))
            {
                ErrorReporter.ReportError("join", "待办进入课程失败", ex, "home", new Dictionary<string, string>
                {
                    ["op"] = "enterLesson",
                    ["code"] = JoinErrorCode(ex),
                    ["lessonId"] = item.LessonId,
                });
            }
            TodoStatus.Text = authFailed ? "请先登录后查看待办" : ex.Message;
        }
        finally
        {
            _todoBusy = false;
        }
    }

    /// <summary>
    /// Turns data.list of a lesson response into cards. A response without data throws, and callers
    /// catch it. A missing or non-array list yields an empty list. State 1 gets the enter label and
    /// the first brush. Other states use starText if present, else the rating label for state 2,
    /// else the done label, all with the second brush.
    /// </summary>
    private static List<TodoItem> ParseLessonItems(JsonElement root)
    {
        if (!TryGetData(root, out var dataEl))
            throw new InvalidOperationException("课表响应异常");
        var items = new List<TodoItem>();
        if (dataEl.TryGetProperty("list", out var listEl) && listEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in listEl.EnumerateArray())
            {
                // A missing state defaults to 1, so such an item counts as pending and can be
                // entered.
                var state = GetInt(el, "state", 1);
                var starText = GetString(el, "starText") ?? "";
                var startTs = GetLong(el, "startTs");
                var endTs = GetLong(el, "endTs");
                var (dateBadge, weekday) = FmtDay(startTs);
                var (whenTime, whenDay) = FmtWhen(startTs);
                var role = GetString(el, "role") ?? "";
                var hostName = GetString(el, "hostName") ?? "";
                var participantName = GetString(el, "participantName") ?? "";
                // Meta names the other party: hosts see the student, participants see the teacher,
                // and any other role lists both. Example: role HOST, participant P, start 09:00
                // and end 10:00 gives the student label for P, then "09:00–10:00", joined by " ·
                // ".
                var meta = new List<string>();
                if (role == "HOST")
                {
                    if (participantName.Length > 0) meta.Add("学生 " + participantName);
                }
                else if (role == "PARTICIPANT")
                {
                    if (hostName.Length > 0) meta.Add("老师 " + hostName);
                }
                else
                {
                    if (hostName.Length > 0) meta.Add("老师 " + hostName);
                    if (participantName.Length > 0) meta.Add("学生 " + participantName);
                }
                // Formatted timestamps win. Only when FmtHm gives no text for startTs do the raw
                // startTime/endTime strings supply the range, and the end part is added only when
                // it is non-empty.
                var startHm = FmtHm(startTs);
                if (startHm.Length > 0)
                {
                    var endHm = FmtHm(endTs);
                    meta.Add(startHm + (endHm.Length > 0 ? "–" + endHm : ""));
                }
                else
                {
                    var startTime = GetString(el, "startTime") ?? "";
                    if (startTime.Length > 0)
                    {
                        var endTime = GetString(el, "endTime") ?? "";
                        meta.Add(startTime + (endTime.Length > 0 ? "–" + endTime : ""));
                    }
                }
                // LessonId falls back from id to lessonId to empty. TimeText concatenates the raw
                // strings even when they are absent, so missing times give " - ". InfoText joins
                // only the non-empty host name and contract id.
                items.Add(new TodoItem
                {
                    LessonId = GetString(el, "id") ?? GetString(el, "lessonId") ?? "",
                    SkuName = GetString(el, "skuName") ?? "",
                    TimeText = GetString(el, "startTime") + " - " + GetString(el, "endTime"),
                    InfoText = string.Join(" · ", new[] { GetString(el, "hostName"), GetString(el, "contractId") }
                        .Where(s => !string.IsNullOrEmpty(s))),
                    RoomId = GetString(el, "roomId") ?? "",
                    RoomNo = GetString(el, "roomNo") ?? "",
                    Role = role,
                    CanRate = GetBool(el, "canRate"),
                    Star = GetInt(el, "star", 0),
                    StarText = starText,
                    HostName = hostName,
                    ParticipantName = participantName,
                    State = state,
                    StatusText = state == 1 ? "进入" : starText.Length > 0 ? starText : state == 2 ? "待评价" : "已完成",
                    StatusBrush = state == 1 ? "#004B98" : "#6B7280",
                    WhenTime = whenTime,
                    WhenDay = whenDay,
                    MetaText = string.Join(" · ", meta),
                    DateBadge = dateBadge,
                    Weekday = weekday,
                    StartTs = startTs,
                    EndTs = endTs,
                });
            }
        }
        return items;
    }

    /// <summary>
    /// Checks the stored session with a 5-second limit. A non-empty server display name that
    /// differs from the stored one is saved with the same token and phone. These three codes clear
    /// the token, and any other error keeps the login.
    /// </summary>
    private async Task ValidateMeetingSessionAsync()
    {
        if (!MeetingAccountStore.IsLoggedIn) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var me = await MeetingApi.MeAsync(MeetingAccountStore.Token, cts.Token);
            var serverName = (me.DisplayName ?? "").Trim();
            if (serverName.Length > 0 && serverName != MeetingAccountStore.DisplayName)
            {
                NordeLixLog.D($"meeting session: 服务端昵称已更新为 {serverName}");
                MeetingAccountStore.Save(MeetingAccountStore.Token, MeetingAccountStore.Phone, serverName);
            }
        }
        catch (MeetingApiException ex) when (ex.Code is 50004 or 50005 or 50033)
        {
            NordeLixLog.D($"meeting session: 账号不可用({ex.Code}),清本地 token");
            MeetingAccountStore.Clear();
        }
        catch (Exception ex)
        {
            // 网络抖动/服务端 5xx 都当瞬态:保留本地 token,避免把在线用户误踢回登录态。
            NordeLixLog.D("meeting session check failed(保留本地登录态): " + ex.Message);
        }
    }

    /// <summary>
    /// Single-flight portal refresh: while a fetch runs, every caller gets that same task. A forced
    /// call also marks one more pass to run when that fetch ends. A null or completed _portalTask
    /// starts a new fetch.
    /// </summary>
    private Task RefreshMeetingsAsync(bool force = false)
    {
        var running = _portalTask;
        if (running is { IsCompleted: false })
        {
            if (force) _portalRefreshPending = true;
            return running;
        }
        var t = RefreshMeetingsCoreAsync();
        _portalTask = t;
        return t;
    }

    /// <summary>
    /// One portal call fills upcoming, hosted and joined meetings plus replays, and sets two load
    /// states for rendering. The Loading state is shown only when all three meeting lists are
    /// empty, so a background refresh keeps existing rows visible.
    /// </summary>
    private async Task RefreshMeetingsCoreAsync()
    {
        // This path returns before the try, so the finally's restart checks do not run here.
        if (!MeetingAccountStore.IsLoggedIn)
        {
            ClearMeetingPortalLists();
            _meetingReplayState = MeetingReplayLoadState.LoggedOut;
            _meetingListState = MeetingReplayLoadState.LoggedOut;
            RenderMeetingReplays();
            RenderMeetings();
            return;
        }
        var token = MeetingAccountStore.Token;
        if (_meetingUpcoming.Count == 0 && _meetingHosted.Count == 0 && _meetingJoined.Count == 0)
        {
            _meetingListState = MeetingReplayLoadState.Loading;
            RenderMeetings();
        }
        try
        {
            var portal = await MeetingApi.GetPortalAsync(token);
            // A token switch during the await discards this response. The finally then sees the
            // changed token and fetches for the new account.
            if (MeetingAccountStore.Token != token) return;
            // Replays are rebuilt from scratch on each success rather than merged.
            _meetingReplayItems.Clear();
            foreach (var rp in portal.Replays) _meetingReplayItems.Add(MeetingReplayRow.FromServer(rp));
            _meetingReplayState = MeetingReplayLoadState.Ready;
            _meetingUpcoming = portal.Upcoming;
            _meetingHosted = portal.Hosted;
            _meetingJoined = portal.Joined;
            _meetingListState = MeetingReplayLoadState.Ready;
            NordeLixLog.D($"meeting portal ok: upcoming={portal.Upcoming.Count} " +
                          $"hosted={portal.Hosted.Count} joined={portal.Joined.Count} " +
                          $"replays={portal.Replays.Count}");
        }
        catch (MeetingApiException ex) when (ex.Code is 50004 or 50005 or 50033)
        {
            // 已注销/停用:脏 token 必须清掉,否则会议门户请求持续失败。
            NordeLixLog.D($"meeting portal: 账号不可用({ex.Code}),清本地 token");
            MeetingAccountStore.Clear();
            ClearMeetingPortalLists();
            _meetingReplayItems.Clear();
            _meetingReplayState = MeetingReplayLoadState.LoggedOut;
            _meetingListState = MeetingReplayLoadState.LoggedOut;
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting portal failed: " + ex.Message);
            // Replays already loaded stay Ready and keep showing. The meeting lists are marked
            // Failed but keep their old contents.
            if (_meetingReplayItems.Count == 0)
                _meetingReplayState = MeetingReplayLoadState.Failed;
            _meetingListState = MeetingReplayLoadState.Failed;
        }
        finally
        {
            // Both lists render after every outcome of the try. _portalTask is nulled before
            // restarting because this task is still incomplete inside its own finally, and
            // RefreshMeetingsAsync would otherwise return it instead of starting a new fetch.
            RenderMeetingReplays();
            RenderMeetings();
            // 登录后台恢复可能在本轮请求中途切到新 token —— 接着拉新账号的。
            if (MeetingAccountStore.Token != token)
            {
                _portalRefreshPending = false;
                _portalTask = null;
                _ = RefreshMeetingsAsync();
            }
            else if (_portalRefreshPending)
            {
                _portalRefreshPending = false;
                _portalTask = null;
                _ = RefreshMeetingsAsync();
            }
        }
    }

    /// <summary>
    /// Empty arrays rather than null keep the Count checks in RefreshMeetingsCoreAsync valid.
    /// </summary>
    private void ClearMeetingPortalLists()
    {
        _meetingUpcoming = Array.Empty<PortalMeeting>();
        _meetingHosted = Array.Empty<PortalMeeting>();
        _meetingJoined = Array.Empty<PortalMeeting>();
    }

    /// <summary>
    /// Writes today's local month and day to two labels, the weekday, and tomorrow's date. AddDays
    /// rolls past month ends, so the last day of a month gives day 1 of the next month for
    /// tomorrow.
    /// </summary>
    private void UpdateSideDate()
    {
        var now = Now;
        SideDateText.Text = $"{now.Month}月{now.Day}日";
        SideWeekdayText.Text = WeekdayText(now);
        SideTodayDate.Text = $"{now.Month}月{now.Day}日";
        var tomorrow = now.AddDays(1);
        SideTomorrowDate.Text = $"{tomorrow.Month}月{tomorrow.Day}日";
    }

    /// <summary>
    /// Splits the cached rows by local start date into today and tomorrow, skipping unusable starts
    /// and rows on other days. Each list is sorted by start timestamp, and the results feed both
    /// the side panel and the all-schedule popup. Icon follows IsMeeting.
    /// </summary>
    private void RebuildSideSchedule()
    {
        var today = Now.Date;
        var tomorrow = today.AddDays(1);
        var todayItems = new List<ScheduleItem>();
        var tomorrowItems = new List<ScheduleItem>();
        foreach (var row in _sideSchedule)
        {
            var start = ToLocalTime(row.StartTs);
            // ToLocalTime signals an unusable timestamp with DateTime.MinValue.
            if (start == DateTime.MinValue) continue;
            var isToday = start.Date == today;
            var isTomorrow = start.Date == tomorrow;
            if (!isToday && !isTomorrow) continue;
            var item = new ScheduleItem
            {
                Title = row.Title,
                Tag = "会议",
                Icon = row.IsMeeting ? "meeting" : "class",
                Meta = ScheduleMeta(row, start),
                IsMeeting = row.IsMeeting,
                Live = row.Live,
                MeetingNo = row.MeetingNo,
                SortTs = row.StartTs,
            };
            (isToday ? todayItems : tomorrowItems).Add(item);
        }
        todayItems.Sort((a, b) => a.SortTs.CompareTo(b.SortTs));
        tomorrowItems.Sort((a, b) => a.SortTs.CompareTo(b.SortTs));

        // An empty day binds null and collapses its label and list. The shared empty message shows
        // only when both days are empty.
        SideTodayList.ItemsSource = todayItems.Count > 0 ? todayItems : null;
        SideTomorrowList.ItemsSource = tomorrowItems.Count > 0 ? tomorrowItems : null;
        SideTodayLabel.Visibility = todayItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SideTodayList.Visibility = todayItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SideTomorrowLabel.Visibility = tomorrowItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SideTomorrowList.Visibility = tomorrowItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SideEmpty.Visibility = todayItems.Count == 0 && tomorrowItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The popup lists today's items, then tomorrow's, each already sorted.
        AllScheduleList.ItemsSource = todayItems.Concat(tomorrowItems).ToList();
        AllScheduleEmpty.Visibility = (todayItems.Count + tomorrowItems.Count) == 0 ? Visibility.Visible : Visibility.Collapsed;
        // UpdateSideStatus reads SideTodayList.ItemsSource, so it must run after the binding
        // above.
        UpdateSideStatus();
        UpdateGreetingSub(todayItems);
    }

    /// <summary>
    /// Example: start 09:00, end 10:30 and detail "Room 3" give "09:00–10:30 · Room 3". An unusable
    /// end drops the range, and an empty detail drops the suffix.
    /// </summary>
    private static string ScheduleMeta(ScheduleRow row, DateTime start)
    {
        var time = start.ToString("HH:mm");
        var end = ToLocalTime(row.EndTs);
        if (end != DateTime.MinValue) time += "–" + end.ToString("HH:mm");
        var detail = row.Detail;
        if (detail.Length > 0) time += " · " + detail;
        return time;
    }

    /// <summary>
    /// Counts come from the bound today list, so a null ItemsSource counts as zero items. Example:
    /// 3 items with 1 live gives a count of 3 plus 1 in progress.
    /// </summary>
    private void UpdateSideStatus()
    {
        if (SideStatusText == null) return;
        var todayList = (SideTodayList.ItemsSource as IEnumerable<ScheduleItem>)?.ToList() ?? new List<ScheduleItem>();
        if (todayList.Count == 0)
        {
            SideStatusText.Text = "今天没有安排";
            return;
        }
        var liveCount = todayList.Count(i => i.Live);
        SideStatusText.Text = $"今日 {todayList.Count} 项安排" + (liveCount > 0 ? $" · {liveCount} 项进行中" : "");
    }

    /// <summary>
    /// Builds the greeting from the local date and weekday, followed by either today's item count
    /// or a no-plans note.
    /// </summary>
    private void UpdateGreetingSub(IReadOnlyList<ScheduleItem> todayItems)
    {
        if (GreetSub == null) return;
        var now = Now;
        var dateStr = $"{now.Month}月{now.Day}日 {WeekdayText(now)}";
        GreetSub.Text = todayItems.Count == 0
            ? dateStr + " · 今天没有安排"
            : dateStr + " · 今天 " + todayItems.Count + " 场会议";
    }

    /// <summary>
    /// The same button both opens and closes the popup.
    /// </summary>
    private void OnAllScheduleClick(object sender, RoutedEventArgs e)
    {
        AllSchedulePopup.IsOpen = !AllSchedulePopup.IsOpen;
    }

    /// <summary>
    /// The page switches first, and the refresh runs without being awaited, so the page appears
    /// without waiting for the fetch.
    /// </summary>
    private void OnAllReplayClick(object sender, RoutedEventArgs e)
    {
        ShowPage(HomePage.Replay);
        _ = RefreshReplayAsync();
    }

    /// <summary>
    /// The page switches first, and the refresh runs without being awaited, so the page appears
    /// without waiting for the fetch.
    /// </summary>
    private void OnAllTodoClick(object sender, RoutedEventArgs e)
    {
        ShowPage(HomePage.Todo);
        _ = RefreshTodoAsync();
    }

    /// <summary>
    /// The clicked button's Tag carries the ScheduleItem. Any valid click closes the popup, but
    /// only items with a meeting number open anything.
    /// </summary>
    private void OnScheduleItemClick(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ScheduleItem item) return;
        AllSchedulePopup.IsOpen = false;
        if (string.IsNullOrEmpty(item.MeetingNo)) return;
        OpenMeetingOrClass(item.MeetingNo);
    }

    /// <summary>
    /// Reflected CRC-32 over the UTF-8 bytes, computed bit by bit without a table. It starts from
    /// all ones, XORs each byte into the low bits, runs eight shift steps with the reversed
    /// polynomial, and inverts the result. Check value: "123456789" gives 0xCBF43926.
    /// </summary>
    private static uint Crc32(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        uint crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc >> 1) ^ ((crc & 1u) == 1u ? 0xEDB88320u : 0u);
        }
        return ~crc;
    }

    /// <summary>
    /// Maps a string into 1..2147483647. The top bit is masked off, and zero becomes 1. Example:
    /// "123456789" hashes to 0xCBF43926, which masks to 0x4BF43926.
    /// </summary>
    private static uint crc32ToUid(string key)
    {
        var u = Crc32(key.Trim()) & 0x7FFFFFFFu;
        return u == 0 ? 1u : u;
    }

    /// <summary>
    /// Ids that parse as integers from 1 to 2000000000 after trimming are used directly. Anything
    /// else, such as non-numeric, zero or larger values, is hashed. Example: " 42 " gives uid 42,
    /// while "L42" takes the CRC path.
    /// </summary>
    private static uint HostUid(string lessonId)
    {
        var key = lessonId.Trim();
        return ulong.TryParse(key, out var n) && n is >= 1UL and <= 2000000000UL
            ? (uint)n
            : crc32ToUid(key);
    }

    /// <summary>
    /// Same rule as HostUid applied to the participant id. A numeric id of 2000000001, for example,
    /// is hashed.
    /// </summary>
    private static uint ParticipantUid(string participantId)
    {
        var key = participantId.Trim();
        return ulong.TryParse(key, out var n) && n is >= 1UL and <= 2000000000UL
            ? (uint)n
            : crc32ToUid(key);
    }

    /// <summary>
    /// Fetches server config with a 5-second limit, then applies video sizes and privacy policy
    /// version handling. Any failure leaves the defaults in place. The finally runs the login-gate
    /// check on every path, after the video settings have been applied.
    /// </summary>
    private async Task FetchVideoConfigAsync()
    {
        try
        {
            var http = NordeLixApi.MakeSession();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var resp = await http.GetStringAsync("https://api.meeting.example/api/v1/config", cts.Token);
            using var doc = JsonDocument.Parse(resp);
            var root = doc.RootElement;
            // A non-zero code or missing data skips both video and policy handling. A code that is
            // not an integer throws into the catch.
            if (!root.TryGetProperty("code", out var codeEl) || codeEl.GetInt32() != 0) return;
            if (!root.TryGetProperty("data", out var dataEl)) return;
            if (dataEl.TryGetProperty("video", out var videoEl)
                && videoEl.TryGetProperty("record", out var recordEl)
                && videoEl.TryGetProperty("interactive", out var interactiveEl))
            {
                var recordWidth = GetInt(recordEl, "width", 0);
                var recordHeight = GetInt(recordEl, "height", 0);
                var recordFps = GetInt(recordEl, "frameRate", 0);
                var interactiveWidth = GetInt(interactiveEl, "width", 0);
                var interactiveHeight = GetInt(interactiveEl, "height", 0);
                var interactiveFps = GetInt(interactiveEl, "frameRate", 0);
                if (recordWidth > 0) _videoConfig.RecordWidth = recordWidth;
                if (recordHeight > 0) _videoConfig.RecordHeight = recordHeight;
                // The record frame rate is stored in FrameRate and the interactive one in
                // InteractiveFrameRate. Zero or missing values leave the current setting.
                if (recordFps > 0) _videoConfig.FrameRate = recordFps;
                if (interactiveWidth > 0) _videoConfig.InteractiveWidth = interactiveWidth;
                if (interactiveHeight > 0) _videoConfig.InteractiveHeight = interactiveHeight;
                if (interactiveFps > 0) _videoConfig.InteractiveFrameRate = interactiveFps;
                NordeLixLog.D($"videoConfig from vbizserver: record={recordWidth}x{recordHeight}@{recordFps} interactive={interactiveWidth}x{interactiveHeight}@{interactiveFps}");
            }
            // 隐私政策版本协商:服务端版本高于用户自认为同意的版本 → 重新征求同意。
            var policyVersion = ReadPolicyVersion(dataEl);
            // An empty version skips all consent logic, but UpdatePolicyVersion still receives the
            // empty string.
            if (policyVersion.Length > 0)
            {
                PrivacyConsentStore.FillVersionIfAbsent(policyVersion);
                NordeLixLog.D("policy version from vbizserver: " + policyVersion);
                var stale = PrivacyConsentStore.NeedsReconsent(policyVersion);
                // _reconsentPrompted limits this branch to once per window, so a stale result on a
                // later fetch changes no flags.
                if (stale && !_reconsentPrompted)
                {
                    _reconsentPrompted = true;
                    _reconsentPendingThisRun = true;
                    PrivacyConsentStore.SetPolicyStale(true);
                    // The required-login gate is dismissed before the dialog is shown or deferred.
                    DismissRequiredLoginGateForSystem();
                    // 教室进行中(ClassroomWindow 已开着)不能让征求对话框叠在课堂上。
                    if (_classroom != null || !IsVisible)
                    {
                        // The deferred version waits for TryPromptPendingReconsent, which shows it
                        // once no classroom is open and the window is visible.
                        _pendingReconsentVersion = policyVersion;
                        NordeLixLog.D("privacy: 教室进行中,政策重征推迟到回到首页(" + policyVersion + ")");
                    }
                    else
                    {
                        PromptReconsent(policyVersion);
                    }
                }
                else if (!stale)
                {
                    // A current version clears both stale flags, which reopens lesson entry.
                    _reconsentPendingThisRun = false;
                    PrivacyConsentStore.SetPolicyStale(false);
                }
            }
            UpdatePolicyVersion(policyVersion);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("fetch videoConfig failed, use defaults: " + ex.Message);
        }
        finally
        {
            // _videoConfig 拿到后再检查登录门禁,保证进会配置生效
            if (!LoginSatisfied && !LoginGateBypassed)
                _ = EnsureLoginAndReplayAsync();
        }
    }

    /// <summary>
    /// Shows a deferred re-consent prompt once the window is back. It does nothing without a stored
    /// version, or while the window is closed, in a classroom or hidden. The stored version is
    /// cleared before prompting so the prompt appears only once.
    /// </summary>
    private void TryPromptPendingReconsent()
    {
        if (_pendingReconsentVersion is not { Length: > 0 } pending) return;
        if (_closed || _classroom != null || !IsVisible) return;
        _pendingReconsentVersion = null;
        NordeLixLog.D("privacy: 回到首页,补弹政策重征(" + pending + ")");
        PromptReconsent(pending);
    }

    /// <summary>从 /config data 读服务端当前隐私政策版本:data.policy.version。</summary>
    private static string ReadPolicyVersion(JsonElement dataEl)
    {
        // A missing or non-object policy, a missing or non-string version, and an all-whitespace
        // version all yield empty, which callers treat as no version.
        if (!dataEl.TryGetProperty("policy", out var policyEl) || policyEl.ValueKind != JsonValueKind.Object)
            return "";
        return policyEl.TryGetProperty("version", out var verEl) && verEl.ValueKind == JsonValueKind.String
            ? (verEl.GetString() ?? "").Trim()
            : "";
    }

    /// <summary>
    /// Shows a modal dialog, owned by this window and centered on it only when the window is
    /// visible. Agreeing stores the version, clears the stale flags, uploads held crash reports and
    /// queues the login gate on the dispatcher.
    /// </summary>
    private void PromptReconsent(string serverVersion)
    {
        if (_closed) return;
        var dlg = new PrivacyConsentWindow(reconsent: true);
        if (IsVisible)
        {
            dlg.Owner = this;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Any result other than true, including closing the dialog, counts as refusal and shuts
        // the application down.
        var agreed = dlg.ShowDialog() == true;
        if (agreed)
        {
            PrivacyConsentStore.MarkAgreed(serverVersion);
            PrivacyConsentStore.SetPolicyStale(false);
            _reconsentPendingThisRun = false;
            NordeLixLog.D("privacy: 已同意新版隐私政策 " + serverVersion);
            // 政策征求阻塞期间积攒的"征求前"崩溃报告,政策入口现已解禁,补发后台上报。
            CrashReporter.UploadPendingIfAllowed();
            // 首页只激活不重建:同意落库后让登录门禁/回放续接实际落地。
            Dispatcher.BeginInvoke(() => EnsureLoginAndReplayAsync());
        }
        else
        {
            NordeLixLog.D("privacy: 用户拒绝新版隐私政策,应用退出");
            System.Windows.Application.Current.Shutdown();
        }
    }
}
