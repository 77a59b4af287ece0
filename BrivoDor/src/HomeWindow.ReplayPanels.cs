/*
 * Fills the home window's replay, meeting and today's-lesson panels and handles the actions on
 * their rows. RefreshReplayAsync loads lesson replays into _replayItems, and RenderReplayList and
 * RenderMeetingReplays project them, merged with meeting replays, into the side list and the main
 * list. Open, copy, delete and rate handlers work on the row object carried in each button's Tag
 * and update the local collections in place instead of reloading. Server codes the code treats as
 * expired credentials clear the stored replay identity or meeting account and fall back to device
 * records or the login gate. RefreshTodoAsync loads lessons for the selected state filter, and
 * recent participant ids are kept as a JSON array under the current user's registry key.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using NordeLix;
using BrivoDor.Meeting;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Windows.System;

namespace BrivoDor;

public partial class HomeWindow : Window
{
    private async Task RefreshReplayAsync()
    {
        if (!LoginSatisfied)
        {
            NordeLixLog.D("replay list skipped: 未登录");
            return;
        }

        // A refresh already in flight makes this call a no-op; only the expired-identity path in
        // HandleReplayFailure queues a follow-up run through _replayRetryAfterBusy.
        if (_replayBusy)
        {
            return;
        }

        // The identity is read once and used for the request, the hint and the failure handling,
        // so all three agree even if the store changes during the await.
        ReplayIdentity? identity = ReplayIdentityStore.Latest();
        _replayBusy = true;
        ReplayStatus.Text = "正在检查回放…";
        RefreshMeetingsAsync(); // 会议归档/预约
        try
        {
            // An empty token is sent when there is no identity, and the server's Mode then tells
            // whether the list is per user or per device.
            ReplayApi.ReplayListResult listRes = await ReplayApi.ListAsync(
                identity?.Token ?? "", DeviceId(), MeetingAccountStore.Token);
            _replayMode = listRes.Mode;
            _replayItems.Clear();
            foreach (ReplayAvailability row in listRes.Items)
                _replayItems.Add(ReplayItem.FromServer(row));
            ReplayErrorRow.Visibility = Visibility.Collapsed;
            ReplayErrorText.Text = "";
            ReplayHint.Text = ReplayHintText(identity, listRes.Mode);
            // The message appears at 20 or more rows, so a list of exactly 20 also gets it.
            ReplayStatus.Text = listRes.Items.Count >= 20
                ? "只显示最近 20 节;更早的课不再列出。" : "";
            NordeLixLog.D($"replay list ok: mode={listRes.Mode} userId={listRes.UserId} items={listRes.Items.Count}");
        }
        catch (Exception ex)
        {
            // The list is left as it was, except on the expired-identity path, which clears it
            // before the finally block renders.
            HandleReplayFailure(ex, identity);
        }
        finally
        {
            _replayBusy = false;
            RenderReplayList();
            // Set only after code 30022: the identity has just been removed, so this second run
            // lists by device; the flag is cleared first so the rerun cannot loop on the same
            // failure.
            if (_replayRetryAfterBusy)
            {
                _replayRetryAfterBusy = false;
                _ = RefreshReplayAsync();
            }
        }
    }


    /// <summary>
    /// Three cases: a per-user list needs both mode "user" and an identity; an identity with any
    /// other mode means the server fell back to device records; no identity gives the device-only
    /// text.
    /// </summary>
    private static string ReplayHintText(ReplayIdentity? identity, string mode)
    {
        if (mode == "user" && identity != null)
            return $"用户 {identity.UserId} 上过的课 · 换设备登录同一用户看到的是同一份";
        if (identity != null)
            return $"本机(这台电脑)上过的课 · 用户 {identity.UserId} 名下暂时没有课,已按本机记录列出";
        return "本机(这台电脑)上过的课 · 还没有用户身份:用本 App 进一次教室后自动记录";
    }


    private void HandleReplayFailure(Exception ex, ReplayIdentity? identity)
    {
        // Exceptions that are not ReplayApiException map to code 0, so they are logged and
        // reported like any other failure.
        int code = (ex as ReplayApiException)?.Code ?? 0;
        NordeLixLog.D($"replay list failed: code={code} message={ex.Message}");
        if (code != 30022)
            ErrorReporter.ReportError("playback", "回放列表加载失败", ex, "replay", new Dictionary<string, string> { ["code"] = code.ToString() });
        if (code == 30022)
        {
            // 用户身份失效:清掉身份,改按本机记录列出
            if (identity != null)
                ReplayIdentityStore.Remove(identity.UserId);

            _replayItems.Clear();
            _replayMode = "device";
            // The hint is built from the next stored identity, if any remains after the removal,
            // not from the one just dropped.
            ReplayHint.Text = ReplayHintText(ReplayIdentityStore.Latest(), _replayMode);
            ReplayErrorRow.Visibility = Visibility.Collapsed;
            ReplayErrorText.Text = "";
            ReplayStatus.Text = "";
            // The dialog is shown at most once while this flag stays set, so repeated refreshes do
            // not stack message boxes.
            if (!_tokenExpiredNotified)
            {
                _tokenExpiredNotified = true;
                MessageBox.Show(this,
                    "用户身份已失效(已清除),下面是本机上过的课。重新进一次教室可恢复跨设备列表。",
                    "小统智学");
            }
            if (identity != null)
                _replayRetryAfterBusy = true;
            return;
        }
        ReplayErrorText.Text = ex.Message;
        ReplayErrorRow.Visibility = Visibility.Visible;
        ReplayStatus.Text = "";
    }


    private void RenderReplayList()
    {
        // 侧栏只留最新 4 条
        List<ReplayItem> sideItems = _replayItems.Take(4).ToList();
        // The source is set to null rather than an empty list when there are no rows, and the
        // separate empty label is shown instead.
        SideReplayList.ItemsSource = sideItems.Count > 0 ? sideItems : null!;
        SideReplayEmpty.Visibility = sideItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderMeetingReplays();
    }


    private void RenderMeetingReplays()
    {
        // The merged list and empty text depend on both _replayItems and _meetingReplayItems, so
        // this runs after either collection changes.
        if (ReplayList == null) return; // 早于 XAML 初始化的调用
        ReplayIdentity?ri = ReplayIdentityStore.Latest();
        bool allEmpty = _replayItems.Count == 0 && _meetingReplayItems.Count == 0;
        // The empty text is filled only when both lesson and meeting replays are empty; in user
        // mode it repeats the per-user hint rather than the device-only prompt.
        ReplayEmpty.Text = !allEmpty ? "" : _replayMode == "user"
            ? $"用户 {ri?.UserId} 上过的课 · 换设备登录同一用户看到的是同一份"
            : "这台电脑还没有上过课。用本 App 进教室上完一节课,回来刷新就能看到它的回放。";
        ReplayEmpty.Visibility = allEmpty ? Visibility.Visible : Visibility.Collapsed;

        // Lesson and meeting rows are interleaved by their SortTs values, with MergeKey used to
        // match entries across the two lists.
        var merged = ReplayMergeLogic.Merge(
            _replayItems, _meetingReplayItems,
            rt => rt.SortTs, rt => rt.MergeKey,
            mr => mr.SortTs, mr => mr.MergeKey).ToList();
        // 会议回放为空时，按加载状态给出空态提示。
        if (_meetingReplayItems.Count == 0)
        {
            string meetingEmpty = MeetingPortalReplays.EmptyText(_meetingReplayState);
            // An empty string from EmptyText means the state needs no hint row, so nothing is
            // appended.
            if (meetingEmpty.Length > 0)
                merged.Add(new ReplayHintRow { Text = meetingEmpty });
        }
        ReplayList.ItemsSource = merged;
    }


    private void RenderMeetings()
    {
        if (MeetingsList == null) return;
        // The subtitle counts all three segments, while the rows below come only from the selected
        // one.
        MeetingsHint.Text = MeetingPortalMeetings.Subtitle(
            _meetingUpcoming.Count, _meetingHosted.Count, _meetingJoined.Count);
        List<MeetingRow> rows = MeetingPortalMeetings
            .Select(_meetingSegment, _meetingUpcoming, _meetingHosted, _meetingJoined)
            .Select(MeetingRow.FromServer).ToList();
        MeetingsList.ItemsSource = rows.Count > 0 ? rows : null!;
        // 失败必须有独立可恢复入口，不能靠预约区空文案暗示“没有会议”。
        bool failed = _meetingListState == MeetingReplayLoadState.Failed;
        MeetingsErrorRow.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        MeetingsErrorText.Text = failed ? "会议列表暂时加载不到，请稍后重试" : "";
        // The empty text depends on the load state: no rows while not loaded shows loading, logged
        // out shows a login prompt, failed shows nothing because the error row covers it, and a
        // loaded but empty segment gets its own text.
        string empty = rows.Count > 0 ? ""
            : _meetingListState == MeetingReplayLoadState.Loading ? "正在加载…"
            : _meetingListState == MeetingReplayLoadState.LoggedOut ? "登录后可查看会议"
            : _meetingListState == MeetingReplayLoadState.Failed ? ""
            : MeetingPortalMeetings.EmptyText(_meetingSegment);
        MeetingsEmpty.Text = empty;
        MeetingsEmpty.Visibility = empty.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }


    private void OnMeetingSegmentChanged(object sender, RoutedEventArgs e)
    {
        // Any sender other than the Hosted or Joined toggle, including an unexpected one, selects
        // Upcoming.
        _meetingSegment = sender == MeetingSegHosted ? MeetingSegment.Hosted
            : sender == MeetingSegJoined ? MeetingSegment.Joined : MeetingSegment.Upcoming;
        RenderMeetings();
    }


    private async void OnMeetingsRefreshClick(object sender, RoutedEventArgs e)
    {
        if (!LoginSatisfied) return;
        await RefreshMeetingsAsync(force: true);
    }


    private void OnMeetingItemClick(object sender, RoutedEventArgs e)
    {
        // Marked handled so the routed click stops here and no enclosing element reacts to it as
        // well.
        e.Handled = true;
        if (((sender as Button)?.Tag as MeetingRow) is not { CanOpen: true } m) return;
        // 已拥有由端点给出的直接回放地址，不能再兜底进同会议号房间。
        if (m.CanOpenReplay)
        {
            try
            {
                NordeLixLog.D($"meeting list replay open: no={m.MeetingNo} url={m.ReplayUrl}");
                // UseShellExecute hands the URL to the system's default handler, normally the
                // browser.
                Process.Start(new ProcessStartInfo(m.ReplayUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                NordeLixLog.D($"meeting list replay open failed: {ex.Message}");
                // 失败需提示用户，不能静默吞掉
                ShowHomeToast("打开会议回放失败，请检查系统浏览器设置");
            }
            return;
        }
        // Reached only when the row can open but has no replay URL, so the meeting number is used
        // to join instead.
        OpenMeetingOrClass(m.MeetingNo);
    }


    private void OnMeetingReplayItemClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (((sender as Button)?.Tag as MeetingReplayRow) is not { } mrr) return;
        // Rows that cannot open still consume the click and explain why in the status line rather
        // than doing nothing.
        if (!mrr.CanOpen)
        {
            ReplayStatus.Text = "这条会议回放暂时打不开,请稍后刷新";
            return;
        }
        try
        {
            NordeLixLog.D($"meeting replay open: no={mrr.MeetingNo} url={mrr.ReplayUrl}");
            Process.Start(new ProcessStartInfo(mrr.ReplayUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"meeting replay open failed: {ex.Message}");
            ReplayStatus.Text = "打开会议回放失败,请检查系统浏览器设置";
        }
    }


    private async Task CopyReplayLinkAsync(string? url)
    {
        // A blank URL returns silently without a toast.
        if (string.IsNullOrWhiteSpace(url)) return;
        bool ok = await ClipboardHelper.TrySetTextAsync(url);
        if (!ok) NordeLixLog.D("replay list copy failed");
        ShowHomeToast(ok ? "链接已复制" : "复制失败，请稍后重试");
    }


    private async void OnReplayCopyLinkClick(object sender, RoutedEventArgs e)
    {
        if (((sender as Button)?.Tag as ReplayItem) is not { } item) return;
        await CopyReplayLinkAsync(item.ReplayUrl);
    }


    private async void OnMeetingReplayCopyLinkClick(object sender, RoutedEventArgs e)
    {
        if (((sender as Button)?.Tag as MeetingReplayRow) is not { } row) return;
        await CopyReplayLinkAsync(row.ReplayUrl);
    }


    /// <summary>
    /// Only the OK button confirms; Cancel or closing the box returns false.
    /// </summary>
    private bool ConfirmDeleteReplay() =>
        MessageBox.Show(this, "删除后只会从你的列表中移除，管理员仍可查看；其他参会人不受影响。",
                        "删除这条记录？", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
        == MessageBoxResult.OK;


    private void OnReplayDeleteClick(object sender, RoutedEventArgs e) => ReplayDelete_Click(sender, e);


    private void OnMeetingReplayDeleteClick(object sender, RoutedEventArgs e) => MeetingReplayDelete_Click(sender, e);


    /// <summary>点回放条目主体 → 打开播放器窗口 <see cref="ReplayWindow"/>。</summary>
    private async void OnReplayItemClick(object sender, RoutedEventArgs e)
    {
        if (((sender as Button)?.Tag as ReplayItem) is not { CanOpen: true } item) return;
        ReplayWindow win = new();
        // Height is the 16:9 video height plus a 76-pixel bar: 854 × 9 / 16 = 480.375, plus 76
        // gives 556.375.
        const double portalWidth = 854;
        const double portalHeight = portalWidth * 9 / 16 + 76; // 视频 + 底栏
        Rect work = SystemParameters.WorkArea;
        win.Width = portalWidth; win.Height = portalHeight; win.MinWidth = 480; win.MinHeight = 320;
        win.MaxWidth = portalWidth;
        // The window is centred only when the work area has 32 pixels to spare in each direction,
        // here at least 886 × 588.375; otherwise WPF's default placement is used.
        if (work.Width >= portalWidth + 32 && work.Height >= portalHeight + 32)
        {
            win.Left = work.Left + (work.Width - portalWidth) / 2;
            // The window sits 20 pixels above true centre, clamped so its top never goes above the
            // work area.
            win.Top = work.Top + Math.Max(0, (work.Height - portalHeight) / 2 - 20);
        }
        win.Owner = this;
        win.Show();                        // 先开窗，再载入回放
        // Not awaited, so the handler returns at once while the payload loads inside the already
        // visible window.
        _ = LoadReplayPlayerAsync(win, item);
        await Task.CompletedTask;
    }


    /// <summary>「打开回放」按钮。</summary>
    private async void OnReplayOpenClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await OpenReplayPlayerAsync((sender as Button)?.Tag as ReplayItem ?? _replayTarget!);
    }


    private async Task OpenReplayPlayerAsync(ReplayItem item)
    {
        if (!item.CanOpen)
        {
            ReplayStatus.Text = item.StatusText;
            return;
        }

        // A relative replay URL is resolved against the web base URL; when that yields nothing, a
        // path built from the conference number is tried before giving up.
        string url = MeetingLink.ResolveReplayUrl(item.ReplayUrl, MeetingApi.WebBaseUrl);
        if (string.IsNullOrEmpty(url) && item.ConferenceNo.Length > 0)
            url = MeetingLink.ResolveReplayUrl($"/m/{item.ConferenceNo}/replay", MeetingApi.WebBaseUrl);
        if (string.IsNullOrEmpty(url))
        {
            ReplayStatus.Text = "回放地址暂不可用，请稍后刷新重试";
            return;
        }

        NordeLixLog.D($"replay open (web h5): roomId={item.RoomId} lessonId={item.LessonId} url={url}");
        ReplayStatus.Text = "";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ReplayStatus.Text = "无法打开回放页: " + ex.Message;
        }

        await Task.CompletedTask;
    }


    /// <summary>载入回放：拉载荷并启动时间轴轮询。</summary>
    private async Task LoadReplayPlayerAsync(ReplayWindow win, ReplayItem item)
    {
        // The identity and auth mode are fixed when the player opens, and the polling closure
        // below keeps using them.
        ReplayIdentity? identity = ReplayIdentityStore.Latest();
        bool useUserAuth = _replayMode == "user" && identity != null;
        try
        {
            string meetingToken = MeetingAccountStore.Token;
            ReplayPayload payload = useUserAuth
                ? await ReplayApi.PlayerByUserAsync(identity!.Token, item.RoomId, item.LessonId,
                                                    item.SkuName, meetingToken)
                : await ReplayApi.PlayerByDeviceAsync(DeviceId(),
                                                      item.RoomId, item.Role, item.Uid,
                                                      item.LessonId, item.SkuName, meetingToken);
            win.ShowPayload(payload, item.RoleLabel + " · " + item.TimeText, item.AudioTileRole,
                            true);

            // 轮询只刷新这一个房间的时间轴
            string roomId = item.RoomId, lessonId = item.LessonId;
            string refRole = item.Role; int refUid = item.Uid;
            string device = DeviceId();
            win.StartMinutesPolling(async (CancellationToken ct) =>
            {
                ct.ThrowIfCancellationRequested();
                // 失败视为 null,交 StartMinutesPolling 继续重试
                try
                {
                    return useUserAuth
                        ? await ReplayApi.MinutesByUserAsync(identity!.Token, roomId, meetingToken)
                        : await ReplayApi.MinutesByDeviceAsync(device, roomId,
                                                               refRole, refUid, lessonId,
                                                               meetingToken);
                }
                catch (ReplayApiException rex)
                {
                    NordeLixLog.D($"replay minutes poll failed: code={rex.Code} message={rex.Message}");
                    return null;
                }
            });

            NordeLixLog.D($"replay payload ok: roomId={item.RoomId} mode={_replayMode} " +
                          $"tiles={payload.Tiles.Count} " +
                          $"timeline={(payload.Timeline == null ? "null(独立播放)" : "ok")}");
        }
        catch (Exception ex)
        {
            int code = (ex as ReplayApiException)?.Code ?? 0;
            NordeLixLog.D($"replay player failed: code={code} message={ex.Message}");
            // Code 30022 is not reported, since it is handled by dropping the identity.
            if (code != 30022)
                ErrorReporter.ReportError("playback", "回放播放器载荷加载失败", ex, "replay",
                    new Dictionary<string, string> { ["code"] = code.ToString(), ["roomId"] = item.RoomId });
            // In device mode a stored identity can still be present, and it is removed the same
            // way; the list is emptied so stale per-user rows are not shown.
            if (code == 30022 && identity != null)
            {
                // 身份失效：清掉身份并清空列表
                ReplayIdentityStore.Remove(identity.UserId);
                _replayItems.Clear();
                RenderReplayList();
            }
            win.ShowError(ex.Message);
        }
    }


    /// <summary>点击评价按钮 → 弹评价窗。</summary>
    private void OnReplayRateClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (((sender as Button)?.Tag as ReplayItem) is not { } r) return;
        OpenRatingWindow(r);
    }


    /// <summary>弹评价窗(留言/标签/星)。</summary>
    private void OpenRatingWindow(ReplayItem item)
    {
        if (!item.CanRate) return;
        // 具体一节课的结束时间,没有时用最后进入时间
        long endedAt = item.EndAt > 0 ? item.EndAt : item.LastJoinAt;
        var win = new RatingWindow(item.RoomId, item.ParticipantId, (uint)item.Uid,
                                   item.HostName, item.SkuName, item.Score,
                                   item.LessonId, item.StartAt, item.EndAt, endedAt,
                                   item.RatingTags, item.RatingComment)
        { Owner = this };
        // Scores 1 to 3 are the values ScoreText labels; anything else, including no submission,
        // leaves the row unchanged.
        win.Closed += (_, _) =>
        {
            // 成功提交 → 本地更新该条
            if (win.SubmittedScore is >= 1 and <= 3)
                ApplyLocalRating(item, win.SubmittedScore, win.SubmittedTags, win.SubmittedComment);
        };
        NordeLixLog.D($"replay rate open: roomId={item.RoomId} participantId={item.ParticipantId} " +
                      $"score={item.Score} tags={item.RatingTags.Count} endedAt={endedAt}");
        win.ShowDialog();
    }


    /// <summary>本地更新已评价条目。</summary>
    private void ApplyLocalRating(ReplayItem item, int score,
                                  IReadOnlyList<string> tags, string comment)
    {
        // If the item has left the list while the dialog was open, for example after a refresh,
        // the rating is not applied locally.
        int i = _replayItems.IndexOf(item);
        if (i < 0) return;
        _replayItems[i] = item.WithRating(score, ScoreText(score), tags, comment);
        RenderReplayList();
        NordeLixLog.D($"replay rating updated locally: roomId={item.RoomId} score={score} tags={tags.Count}");
    }


    /// <summary>
    /// Maps the three star values to labels; any other score gives an empty label.
    /// </summary>
    private static string ScoreText(int score) => score switch
    {
        1 => "不满意", 2 => "满意", 3 => "非常满意", _ => ""
    };


    // ===== 今日课程(lessonlist) =====

    private int CurrentTodoState =>
        TodoState2.IsChecked == true ? 2 :
        TodoState3.IsChecked == true ? 3 : 1;


    /// <summary>最近去重的 participantId 写 HKCU(上限 5,最新在前)。</summary>
    private static void SaveParticipantId(string participantId)
    {
        // Input is trimmed, and blank input is ignored without touching the registry.
        string v = participantId.Trim();
        if (v.Length == 0) return;
        try
        {
            List<string> ids = LoadParticipantIds();
            // Moves the id to the front, drops its older copy and caps the list at 5: stored [b,
            // a, c] with "a" saved gives [a, b, c].
            var merged = new[] { v }.Concat(ids.Where(x => x != v)).Take(5).ToList();
            using var key = Registry.CurrentUser.CreateSubKey(ParticipantIdRegPath);
            // The list is always written as a JSON array under the plural value name, which
            // LoadParticipantIds reads first.
            key!.SetValue(ParticipantIdsRegValue, System.Text.Json.JsonSerializer.Serialize(merged));
        }
        catch (Exception ex) { NordeLixLog.D("save participant id failed: " + ex.Message); }
    }


    private static List<string> LoadParticipantIds()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ParticipantIdRegPath);
            // 优先读 JSON 数组;兜底单值
            if (key?.GetValue(ParticipantIdsRegValue) is string arr && !string.IsNullOrEmpty(arr))
            {
                var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(arr) ?? [];
                // Null or blank entries are removed after trimming, and the result is capped at 5
                // like SaveParticipantId's.
                list = list.Select(s => s?.Trim() ?? "").Where(s => s.Length > 0).Take(5).ToList();
                if (list.Count > 0) return list;
            }
            if (key?.GetValue(ParticipantIdRegValue) is string single)
            {
                single = single.Trim();
                if (!string.IsNullOrEmpty(single)) return [single];
            }
        }
        catch (Exception ex) { NordeLixLog.D("load participant ids failed: " + ex.Message); }
        return [];
    }


    private void UpdateTodoSection()
    {
        // The recent-participant panel is emptied on every call and is not refilled in this
        // method.
        RecentParticipantsPanel.Children.Clear();
        string name = _previewLoggedIn
            ? _previewName
            : MeetingAccountStore.DisplayName;
        string phone = FormatPhone(_previewLoggedIn ? "13800000000"
                                                     : MeetingAccountStore.Phone);
        // With no token and no preview login, the state filters are disabled and the list is
        // emptied so nothing from a previous account stays visible.
        if (!_previewLoggedIn && string.IsNullOrEmpty(MeetingAccountStore.Token))
        {
            TodoParticipantId.Text = "登录后按当前账号加载待办课程";
            TodoState1.IsEnabled = TodoState2.IsEnabled = TodoState3.IsEnabled = false;
            _todoPageItems = [];
            ((ItemsControl)TodoList).ItemsSource = null;
            TodoStatus.Text = "";
            return;
        }
        // An empty display name falls back to a generic logged-in label, and the phone part is
        // omitted when it formats to empty.
        if (string.IsNullOrWhiteSpace(name)) name = "已登录";
        TodoParticipantId.Text = phone.Length > 0 ? $"当前账号: {name} · {phone}" : $"当前账号: {name}";
        TodoState1.IsEnabled = TodoState2.IsEnabled = TodoState3.IsEnabled = true;
    }
    private async void OnTodoStateChanged(object sender, RoutedEventArgs e)
    {
        // Skips Checked events raised while the window is still initialising, such as a radio
        // button checked in markup.
        if (!IsLoaded) return;
        await RefreshTodoAsync();
    }

    private async void OnTodoItemClick(object sender, RoutedEventArgs e)
    {
        if (((sender as Button)?.Tag as TodoItem) is not { CanRate: true } item) return;
        OpenTodoRating(item);
    }


    private void OnTodoRateClick(object sender, RoutedEventArgs e)
    {
        // Marked handled so the event does not bubble further after the rating dialog opens.
        e.Handled = true;
        if (((sender as Button)?.Tag as TodoItem) is not { CanRate: true } item) return;
        OpenTodoRating(item);
    }


    private void OpenTodoRating(TodoItem item)
    {
        if (!item.CanRate) return;

        // The meeting token is required here, unlike lesson replay ratings, because it is passed
        // to RatingWindow.
        string meetingToken = MeetingAccountStore.Token;
        if (string.IsNullOrEmpty(meetingToken))
        {
            TodoStatus.Text = "请先登录后再评价";
            return;
        }

        // Lesson rows carry no participant id or uid, so empty and zero are passed, and EndTs
        // serves as both the end time and the ended-at time.
        var win = new RatingWindow(
            item.RoomId, "", 0u,
            item.HostName, item.SkuName,
            item.Star, item.LessonId,
            item.StartTs, item.EndTs, item.EndTs,
            initialTags: null, initialComment: "",
            meetingToken: meetingToken) { Owner = this };
        win.Closed += (_, _) =>
        {
            if (win.SubmittedScore is >= 1 and <= 3)
                ApplyLocalTodoRating(item, win.SubmittedScore);
        };
        NordeLixLog.D($"todo rate open: roomId={item.RoomId} lessonId={item.LessonId} " +
                      $"score={item.Star} canRate={item.CanRate}");
        win.ShowDialog();
    }


    private void ApplyLocalTodoRating(TodoItem item, int score)
    {
        TodoItem updated = item.WithRating(score, ScoreText(score));
        // Matches by reference first, then by lesson and room id when the lesson id is not empty,
        // so a row rebuilt by a later load still matches.
        int globalIdx = _todoPageItems.FindIndex(t => ReferenceEquals(t, item) ||
            (item.LessonId.Length > 0 && t.LessonId == item.LessonId && t.RoomId == item.RoomId));
        if (globalIdx >= 0)
        {
            _todoPageItems[globalIdx] = updated;
            if (_todoPageItems.Count > 0)
                ((ItemsControl)TodoList).ItemsSource = _todoPageItems.ToList();
        }
        if (((ItemsControl)SideTodoList).ItemsSource is List<TodoItem> side)
        {
            int sideIdx = side.FindIndex(t => ReferenceEquals(t, item) ||
                (item.LessonId.Length > 0 && t.LessonId == item.LessonId && t.RoomId == item.RoomId));
            if (sideIdx >= 0)
            {
                side[sideIdx] = updated;
                ((ItemsControl)SideTodoList).ItemsSource = side.ToList();
            }
        }
        NordeLixLog.D($"todo rating updated locally: lessonId={item.LessonId} score={score}");
    }

    // ===== 身份失效判定 =====


    private bool HandleTodoAuthFailure(Exception ex)
    {
        // Only BizApiException with codes 50004, 50005 or 50033 counts as a credential failure;
        // everything else returns false so the caller reports it.
        if (ex is not BizApiException biz || biz.Code is not (50004 or 50005 or 50033))
            return false;
        NordeLixLog.D($"todo auth failed code={biz.Code}: clear token + reopen login gate");
        MeetingAccountStore.Clear();
        UpdateIdentityUi();
        UpdateTodoSection();
        ((ItemsControl)TodoList).ItemsSource = null;
        TodoStatus.Text = "请先登录后查看待办";
        // Not awaited; the login gate is reopened while the caller goes on to set its own status
        // text.
        EnsureRequiredLoginAsync();
        return true;
    }

    // ===== 待办加载/刷新 =====


    private async Task RefreshTodoAsync()
    {
        if (!LoginSatisfied)
        {
            NordeLixLog.D("todo list skipped: 未登录");
            return;
        }

        // Runs before the token check so the account header and filter states match the login
        // state even when nothing is fetched.
        UpdateTodoSection();
        string token = MeetingAccountStore.Token;
        if (string.IsNullOrEmpty(token))
        {
            ((ItemsControl)TodoList).ItemsSource = null;
            TodoStatus.Text = "";
            return;
        }
        // The busy check comes after the token check, so logging out still clears the list while
        // an earlier load is running.
        if (_todoBusy) return;

        _todoBusy = true;
        TodoStatus.Text = "加载中…";
        try
        {
            // The current filter state is read when the request starts, so a filter changed during
            // the load does not affect this request.
            List<TodoItem> all = await FetchLessonsAsync(token, CurrentTodoState, 30);
            _todoPageItems = all;
            ((ItemsControl)TodoList).ItemsSource = all.Count > 0 ? all : null;
            TodoStatus.Text = all.Count == 0 ? "暂无课程" : "";
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"lessons failed: {ex.Message}");
            // Credential failures clear the account and are not reported; every other failure is
            // reported with the operation and filter state.
            bool identityFailed = HandleTodoAuthFailure(ex);
            // 身份失效不上报
            if (!identityFailed)
                ErrorReporter.ReportError("network", "待办课表加载失败",
                    ex, "home", new Dictionary<string, string>
                    { ["op"] = "lessons", ["state"] = CurrentTodoState.ToString() });
            _todoPageItems = [];
            ((ItemsControl)TodoList).ItemsSource = null;
            TodoStatus.Text = identityFailed ? "请先登录后查看待办" : ex.Message;
        }
        finally
        {
            _todoBusy = false;
        }
    }
}
