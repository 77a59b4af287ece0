/*
 * Drives the home screen's join flow, from typed, pasted, clipboard or QR-scanned input to a
 * classroom or meeting window. Input goes through DoJoinAsync, which checks login, forced update
 * and privacy consent in that order and then routes it: meeting numbers go to
 * OpenMeetingOrClassAsync, which asks MeetingApi whether the number is a class, and short codes go
 * through ResolveAndJoinAsync and JoinAndOpenAsync to OpenClassroomWindow. The fields _joining,
 * _openClassBusy and _classroom are shared guards that stop a second join while one is running or
 * a class is open. External launches are moved onto the UI thread, held back while a class is open
 * or the user is signed out, and replayed after the classroom closes and the home window comes
 * back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NordeLix;
using BrivoDor.Meeting;

namespace BrivoDor;

public partial class HomeWindow : Window
{
    /// <summary>
    /// Tries a clipboard image first and shows the file picker only when there is no clipboard
    /// image or it failed to decode. Decoded text is written into LinkBox and sent through
    /// DoJoinAsync, so a scanned code takes the same path as typed text.
    /// </summary>
    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        if (_joining || _closed)
            return;

        bool hadImage = false;
        bool decoded = false;
        string content = "";
        if (QrImageScan.HasClipboardImage())
        {
            hadImage = true;
            decoded = QrImageScan.TryDecodeClipboard(out content);
        }

        if (!decoded)
        {
            var dialog = new OpenFileDialog
            {
                Title = "选择二维码图片",
                Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff|所有文件|*.*",
                CheckFileExists = true,
            };
            // Example: the clipboard holds a picture with no QR code and the user cancels the
            // picker. hadImage is true and decoded is false, so the "no QR code recognised" error
            // below is shown rather than the screenshot hint.
            if (dialog.ShowDialog(this) == true)
            {
                hadImage = true;
                decoded = QrImageScan.TryDecodeFile(dialog.FileName, out content);
            }
            else if (!hadImage)
            {
                SetStatus("没有可识别的二维码:先截图二维码再点「扫码」,或直接粘贴链接", true);
                LinkBox.Focus();
                return;
            }
        }

        // The file dialog is modal, so the window may have closed while it was open.
        if (_closed)
            return;

        if (!decoded || string.IsNullOrWhiteSpace(content))
        {
            SetStatus("这张图片里没有识别到二维码", true);
            return;
        }

        NordeLixLog.D("qr scan: 识别到二维码内容 " + content);
        LinkBox.Text = content;
        LinkBox.CaretIndex = content.Length;
        await DoJoinAsync();
    }

    private void OnPrivacyClick(object sender, RoutedEventArgs e)
    {
        const string url = "https://portal.example/privacy";
        try
        {
            // Shell execute hands the address to the system's default handler. On failure the
            // status line shows the address so the user can open it by hand.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NordeLixLog.D("open privacy failed: " + ex.Message);
            SetStatus("打开隐私政策失败,请手动访问 " + url, true);
        }
    }

    /// <summary>
    /// Fills the box from the clipboard only when the box is empty, so text the user has typed is
    /// never replaced. Any exception from reading the clipboard is swallowed and the box is left as
    /// it was.
    /// </summary>
    private void OnLinkBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(LinkBox.Text))
            return;

        string clip;
        try
        {
            clip = Clipboard.GetText()?.Trim() ?? "";
        }
        catch
        {
            return;
        }
        if (clip.Length == 0)
            return;

        // A meeting number is taken only when the clipboard text looks like a link (contains
        // "://") or carries the meeting-number label, so an unrelated number on the clipboard is
        // not picked up. Only the extracted number is placed in the box.
        if (MeetingLink.TryParseMeetingNo(clip, out var meetingNo)
            && (clip.Contains("://", StringComparison.Ordinal) || clip.Contains("会议号", StringComparison.Ordinal)))
        {
            LinkBox.Text = meetingNo;
            LinkBox.CaretIndex = meetingNo.Length;
            return;
        }

        // Other text is filled in only when it matches one of the three short-link patterns. A
        // bare code alone on the clipboard is not filled in, because BareCodeRe is not checked
        // here.
        if (!UrlCodeRe.IsMatch(clip) && !SchemeShortCodeRe.IsMatch(clip) && !SchemeBareCodeRe.IsMatch(clip))
            return;

        LinkBox.Text = clip;
        LinkBox.CaretIndex = clip.Length;
    }

    private void SetStatus(string text, bool isError = false)
    {
        StatusText.Text = text;
        // The colour comes from a named resource, and FindResource throws if the key is missing.
        // Passing "" clears the message.
        StatusText.Foreground = (Brush)FindResource(isError ? "V2Danger" : "V2BrandDeep");
    }

    /// <summary>
    /// Null, empty or whitespace text is ignored. Each call stops the previous timer and installs a
    /// new one, so an older timer cannot hide a newer toast early and every toast gets the full 4.2
    /// seconds. The timer stops itself on its first tick, so it fires once.
    /// </summary>
    private void ShowHomeToast(string text)
    {
        string message = (text ?? "").Trim();
        if (message.Length == 0)
            return;

        HomeToastText.Text = message;
        HomeToast.Visibility = Visibility.Visible;
        _homeToastTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4200) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            HomeToast.Visibility = Visibility.Collapsed;
        };
        _homeToastTimer = timer;
        timer.Start();
        NordeLixLog.D("home toast: " + message);
    }

    private bool BlockedByForceUpdate(string origin)
    {
        // Returns true and shows the update error when a forced update is pending. origin is used
        // only in the log line.
        if (!AppUpdate.IsForceBlocking)
            return false;

        NordeLixLog.D("app-update: " + origin + " blocked by force update");
        SetStatus("请先完成客户端更新", true);
        return true;
    }

    /// <summary>
    /// Polls every 50 ms until AppUpdate reports the check as done or the deadline passes.
    /// TickCount64 is monotonic, so changes to the wall clock do not affect the wait. With the
    /// default 1500 ms this is about 30 polls at most.
    /// </summary>
    private static async Task WaitForUpdateCheckAsync(int milliseconds = 1500)
    {
        long deadline = Environment.TickCount64 + milliseconds;
        while (!AppUpdate.CheckCompleted && Environment.TickCount64 < deadline)
            await Task.Delay(50);
    }

    /// <summary>
    /// Input patterns are tried in a fixed order, and the first match wins: meeting number, URL
    /// short link, scheme short code, scheme bare code, then bare code.
    /// </summary>
    private async Task DoJoinAsync()
    {
        if (_joining)
            return;
        if (!await EnsureRequiredLoginAsync())
            return;
        if (BlockedByForceUpdate("join"))
            return;
        if (PrivacyConsentStore.PolicyStale)
        {
            NordeLixLog.D("join: 隐私政策待重新确认,暂不放行入室");
            SetStatus("请先阅读并同意更新后的《隐私政策》", true);
            return;
        }

        string input = LinkBox.Text.Trim();
        if (input.Length == 0)
        {
            // When launched with auto-join, empty input is an error. Otherwise empty input opens
            // the meeting portal under the empty key.
            if (LaunchArgs.AutoJoin)
            {
                NordeLixLog.D("autoJoin: 没有提供链接,跳过入室");
                SetStatus("没有可进入的链接", true);
                return;
            }
            OpenMeetingWindow("");
            SetStatus("");
            return;
        }

        if (MeetingLink.TryParseMeetingNo(input, out var meetingNo))
        {
            SetStatus("");
            // OpenMeetingOrClass does not wait for its work, so this method returns before the
            // class or meeting lookup finishes.
            OpenMeetingOrClass(meetingNo);
            return;
        }

        var urlMatch = UrlCodeRe.Match(input);
        if (urlMatch.Success)
        {
            // Group 1 of each short-link pattern holds the code itself.
            await ResolveAndJoinAsync(urlMatch.Groups[1].Value);
            return;
        }

        var schemeMatch = SchemeShortCodeRe.Match(input);
        if (schemeMatch.Success)
        {
            await ResolveAndJoinAsync(schemeMatch.Groups[1].Value);
            return;
        }

        var hostMatch = SchemeBareCodeRe.Match(input);
        if (hostMatch.Success)
        {
            await ResolveAndJoinAsync(hostMatch.Groups[1].Value);
            return;
        }

        if (BareCodeRe.IsMatch(input))
        {
            await ResolveAndJoinAsync(input);
            return;
        }

        SetStatus("链接无效:会议短链 https://…/s/XXXXXXXX(或 8 位短码)、会议链接 https://…/m/XXXXXXXXX", true);
    }

    /// <summary>
    /// Keeps one meeting window per trimmed meeting number, and the empty key stands for the
    /// portal. A visible window under the same key is restored and activated instead of a second
    /// one being opened. An entry whose window is hidden is replaced.
    /// </summary>
    private void OpenMeetingWindow(string meetingNo)
    {
        if (_closed)
            return;
        if (BlockedByForceUpdate("openMeeting"))
            return;

        string key = (meetingNo ?? "").Trim();
        if (_meetingWindows.TryGetValue(key, out var existing) && existing.IsVisible)
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        var window = new MeetingWindow(key, "") { Owner = this };
        _meetingWindows[key] = window;
        window.Closed += (_, _) =>
        {
            // Removes the entry only if it still points to this window, so a window that replaced
            // it under the same key is not dropped when the older one closes.
            if (_meetingWindows.TryGetValue(key, out var current) && ReferenceEquals(current, window))
                _meetingWindows.Remove(key);
            // After the meeting closes, a login recheck is queued on the dispatcher and the
            // schedule is refreshed.
            Dispatcher.BeginInvoke(new Action(() => ReGateAfterLoginLostAsync()));
            RefreshScheduleAsync(false);
        };
        window.Show();
        window.Activate();
        NordeLixLog.D("meeting window opened: no=" + (key.Length == 0 ? "<portal>" : key));
    }

    public void OpenMeetingOrClass(string meetingNo)
    {
        _ = OpenMeetingOrClassAsync(meetingNo);
    }

    /// <summary>
    /// Routes input as follows: empty input goes to the portal, text that is not a meeting number
    /// opens a meeting window under that text, and a valid number is looked up. Only a lookup that
    /// reports a class opens the classroom. A lookup failure or timeout falls back to a meeting
    /// window.
    /// </summary>
    private async Task OpenMeetingOrClassAsync(string meetingNo)
    {
        if (_closed)
            return;
        if (!await EnsureRequiredLoginAsync())
            return;

        string no = (meetingNo ?? "").Trim();
        if (no.Length == 0)
        {
            OpenMeetingWindow("");
            return;
        }
        if (!MeetingLink.IsMeetingNo(no))
        {
            OpenMeetingWindow(no);
            return;
        }
        if (BlockedByForceUpdate("openMeeting"))
            return;

        MeetingApi.MeetingInfo info = null;
        try
        {
            // The lookup is cancelled after 5 seconds, and the catch below turns that into the
            // meeting-window fallback.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            info = await MeetingApi.GetInfoAsync(no, cts.Token);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("openMeetingOrClass: 查询会议信息失败,按会议打开 no=" + no + ": " + ex.Message);
        }

        // Login and the lookup both await, so the window may have closed in the meantime.
        if (_closed)
            return;

        if (info?.IsClass == true)
        {
            NordeLixLog.D("openMeetingOrClass: no=" + no + " 是课堂(kind=class)→ 原生教室");
            await OpenClassByMeetingNoAsync(no, "");
            return;
        }
        OpenMeetingWindow(no);
    }

    public void OpenClassByMeetingNo(string meetingNo, string displayName = "")
    {
        _ = OpenClassByMeetingNoAsync(meetingNo, displayName);
    }

    private async Task OpenClassByMeetingNoAsync(string meetingNo, string displayName)
    {
        if (_closed || _openClassBusy || _joining)
            return;
        if (!await EnsureRequiredLoginAsync())
            return;
        // The guards are checked again because the login step can await a dialog, during which
        // another join or class may have started.
        if (_closed || _openClassBusy || _joining)
            return;
        if (BlockedByForceUpdate("openClass"))
            return;
        if (PrivacyConsentStore.PolicyStale)
        {
            NordeLixLog.D("openClass: 隐私政策待重新确认,暂不放行入室");
            SetStatus("请先阅读并同意更新后的《隐私政策》", true);
            return;
        }
        // Only one classroom can be open at a time.
        if (_classroom != null)
        {
            MessageBox.Show(this, "正在上课,无法再进入另一节课。", "小统智学");
            return;
        }

        string no = (meetingNo ?? "").Trim();
        if (!MeetingLink.IsMeetingNo(no))
        {
            SetStatus("会议号应为 9 位数字", true);
            return;
        }

        _openClassBusy = true;
        SetStatus("正在进入课堂…");
        try
        {
            string name = (displayName ?? "").Trim();
            int attempt = 0;
            // Makes at most two attempts. Codes 50005 and 50033 clear the stored account and allow
            // one more try after a fresh login. The same code on the second attempt is rethrown to
            // the outer catch.
            while (attempt < 2)
            {
                if (string.IsNullOrWhiteSpace(MeetingTokenOrEnv()) && !EnsureMeetingLogin())
                {
                    SetStatus("课堂需要登录后才能进入", true);
                    return;
                }
                try
                {
                    // The token is read again so a token from a login that just happened is used.
                    var joined = await MeetingApi.JoinClassAsync(no, name, MeetingTokenOrEnv(), default);
                    if (_closed)
                        return;
                    if (joined.LiveKit == null)
                        throw new InvalidOperationException("课堂音视频未就绪:服务端没有下发课堂实时音视频凭证,请联系管理员或稍后重试。");

                    // OpenClassroomWindow reads _videoConfig, so this waits up to 1.5 s for it and
                    // then goes on with whatever values are present. Privacy consent is checked
                    // again because the policy may have become stale during the awaits.
                    await Task.WhenAny(_videoConfigTask, Task.Delay(1500));
                    if (PrivacyConsentStore.PolicyStale)
                    {
                        SetStatus("请先阅读并同意更新后的《隐私政策》", true);
                        return;
                    }
                    if (_closed)
                        return;

                    SetStatus("");
                    string participantName = joined.Name.Length > 0 ? joined.Name : name;
                    // The short code and join deadline are empty or zero because this path enters
                    // by meeting number and not by a resolved short link.
                    OpenClassroomWindow(
                        joined.RoomId,
                        joined.Uid,
                        joined.IsHost ? Role.Host : Role.Participant,
                        joined.RoomToken,
                        joined.SessionId,
                        joined.Meeting.Title,
                        joined.HostName,
                        participantName,
                        joined.Rating?.ParticipantId ?? "",
                        joined.ClassEndAt,
                        0L,
                        new LiveKitClassroomInfo(joined.LiveKit.Url, joined.LiveKit.Room, joined.LiveKit.Token),
                        "",
                        joined.ConferenceNo,
                        joined.Capabilities,
                        joined.Rating?.LessonId ?? "",
                        joined.Rating?.StartTime ?? 0L,
                        joined.Rating?.EndTime ?? 0L,
                        joined.Room,
                        joined.Rating?.CanRate ?? false);
                    NordeLixLog.D($"class join ok: no={no} roomId={joined.RoomId} uid={joined.Uid} isHost={joined.IsHost} name={participantName}");
                    return;
                }
                catch (MeetingApiException ex) when (ex.Code is 50005 or 50033)
                {
                    // The account is cleared before the attempt check, so a final failure still
                    // leaves it cleared.
                    MeetingAccountStore.Clear();
                    if (attempt == 1)
                        throw;
                    if (string.IsNullOrWhiteSpace(MeetingTokenOrEnv()) && !EnsureMeetingLogin())
                    {
                        SetStatus("课堂需要登录后才能进入", true);
                        return;
                    }
                }
                attempt++;
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("class join failed: no=" + no + " " + ex.Message);
            SetStatus("");
            EnsureHomeVisible();
            MessageBox.Show(this, ex.Message, "小统智学");
        }
        finally
        {
            _openClassBusy = false;
        }
    }

    /// <summary>
    /// Prefers the stored account token and falls back to the trimmed environment variable. Returns
    /// "" when neither is set.
    /// </summary>
    private static string MeetingTokenOrEnv()
    {
        string token = MeetingAccountStore.Token;
        if (!string.IsNullOrWhiteSpace(token))
            return token;
        return (Environment.GetEnvironmentVariable("NORDELIX_MEETING_TOKEN") ?? "").Trim();
    }

    /// <summary>
    /// Succeeds only when the modal dialog returns true and the account store now holds a token. A
    /// token from the environment variable does not count here.
    /// </summary>
    private bool EnsureMeetingLogin()
    {
        if (_closed)
            return false;
        bool ok = new MeetingLoginWindow("", false) { Owner = this }.ShowDialog() == true;
        if (_closed)
            return false;
        return ok && !string.IsNullOrWhiteSpace(MeetingAccountStore.Token);
    }

    /// <summary>
    /// Video sizes and frame rates come from _videoConfig. _classroom is set before Show so that
    /// InClassroom and the join guards see the open class at once.
    /// </summary>
    private void OpenClassroomWindow(string roomId, uint uid, Role role, string roomToken, string sessionId,
        string roomName, string hostName, string participantName, string participantId, long classEndAt,
        long joinDeadline, LiveKitClassroomInfo livekit, string shortCode, string conferenceNo = "",
        RoomCapabilities capabilities = null, string lessonId = "", long classStartAt = 0L,
        long classEndScheduledAt = 0L, RoomContext room = null, bool ratingCanRate = false)
    {
        var classroom = new ClassroomWindow(roomId, uid, role, roomToken, sessionId, roomName, hostName,
            participantName, participantId,
            _videoConfig.RecordWidth, _videoConfig.RecordHeight, _videoConfig.FrameRate,
            _videoConfig.InteractiveWidth, _videoConfig.InteractiveHeight, _videoConfig.InteractiveFrameRate,
            classEndAt, joinDeadline, livekit, shortCode, conferenceNo, capabilities, lessonId,
            classStartAt, classEndScheduledAt, room, ratingCanRate);
        _classroom = classroom;
        classroom.Closed += OnClassroomClosed;
        // Home stays hidden until OnClassroomClosed shows it again.
        Hide();
        classroom.Show();
    }

    public void HandleExternalMeetingNo(string meetingNo)
    {
        // Calls from other threads are re-posted asynchronously to the UI thread. If the window is
        // not loaded yet, the call is replayed once it is.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => HandleExternalMeetingNo(meetingNo)));
            return;
        }
        if (_closed)
        {
            NordeLixLog.D("external launch ignored: home window closed, meeting=" + meetingNo);
            return;
        }
        if (!IsLoaded)
        {
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => HandleExternalMeetingNo(meetingNo)));
            return;
        }
        // There is a single pending slot, so a later deferred number overwrites an earlier one.
        // ResumeHomeAfterSessionAsync replays it after a classroom closes.
        if (_classroom != null || _joining)
        {
            _pendingMeetingNo = meetingNo;
            NordeLixLog.D("external launch: in classroom, meeting deferred no=" + meetingNo);
            if (_classroom != null)
                HostAwayToastWindow.ShowOver(_classroom, "收到会议链接,离开教室后可在首页打开");
            return;
        }

        BringToForeground();
        // Signed-out launches are queued with true to mark a meeting number. Login is started here
        // unless a session window is open.
        if (!LoginSatisfied && !LoginGateBypassed)
        {
            _pendingGatedLaunches.Add((true, meetingNo));
            NordeLixLog.D("external launch: 未登录,会议深链入队 no=" + meetingNo);
            if (!InSessionWindow)
                _ = EnsureLoginAndReplayAsync();
            return;
        }
        OpenMeetingOrClass(meetingNo);
    }

    /// <summary>
    /// Sets _joining and disables the button before resolving. On success JoinAndOpenAsync takes
    /// over resetting them, and the catch below resets them only on failure.
    /// </summary>
    private async Task ResolveAndJoinAsync(string code)
    {
        if (_joining)
            return;
        if (!await EnsureRequiredLoginAsync())
            return;
        if (BlockedByForceUpdate("resolveAndJoin"))
            return;
        if (PrivacyConsentStore.PolicyStale)
        {
            NordeLixLog.D("resolveAndJoin: 隐私政策待重新确认,暂不放行入室");
            SetStatus("请先阅读并同意更新后的《隐私政策》", true);
            return;
        }

        _joining = true;
        JoinButton.IsEnabled = false;
        JoinButton.Content = "解析中…";
        SetStatus("");
        NordeLixLog.D("resolveAndJoin code=" + code);
        try
        {
            ResolvedLink link = await ResolveShortAsync(code);
            // Only the exact string "HOST" gives the host role. A host's uid is derived from the
            // lesson id and a participant's from the participant id.
            Role role = link.Role == "HOST" ? Role.Host : Role.Participant;
            uint uid = role == Role.Host ? HostUid(link.LessonId) : ParticipantUid(link.ParticipantId);
            SetStatus("链接有效,验证中(" + (role == Role.Host ? "主持人" : "参会者") + ")…");
            await JoinAndOpenAsync(link.RoomId, uid, role, link.SkuName, link.HostName, "", link.ParticipantId,
                code, link.JoinDeadline, link.LessonId, link.StartTime, link.EndTime);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("resolve failed: " + ex.Message);
            // Expected business failures are not reported but are still shown to the user.
            if (!IsExpectedJoinFailure(ex))
            {
                ErrorReporter.ReportError("join", "短链解析入室失败", ex, "home", new Dictionary<string, string>
                {
                    ["op"] = "resolve",
                    ["code"] = JoinErrorCode(ex),
                });
            }
            _joining = false;
            JoinButton.IsEnabled = true;
            JoinButton.Content = "进入";
            SetStatus("");
            EnsureHomeVisible();
            MessageBox.Show(this, ex.Message, "小统智学");
        }
        // A meeting number deferred during this join is opened once the join ends without a class.
        if (_classroom == null && !_joining && !_closed)
            OpenPendingMeetingNo();
    }

    private static bool IsExpectedJoinFailure(Exception ex)
    {
        // Only BizApiException with one of the listed codes counts as expected, and every other
        // exception is reported.
        return ex is BizApiException biz && biz.Code is 30011 or 30018 or 50005 or 50033;
    }

    private static string JoinErrorCode(Exception ex)
    {
        // For example, a business error gives its numeric code as text, and a cancelled request
        // gives the exception type name such as "TaskCanceledException".
        if (ex is BizApiException biz)
            return biz.Code.ToString();
        return ex.GetType().Name;
    }

    private void AbortJoinForStalePolicy()
    {
        _joining = false;
        JoinButton.IsEnabled = true;
        JoinButton.Content = "进入";
        SetStatus("请先阅读并同意更新后的《隐私政策》", true);
        TryPromptPendingReconsent();
    }

    /// <summary>
    /// Resets the button and _joining on every early exit and failure, so the Join button is usable
    /// again afterwards.
    /// </summary>
    private async Task JoinAndOpenAsync(string roomId, uint uid, Role role, string roomName = "", string hostName = "",
        string participantName = "", string participantId = "", string shortCode = "", long joinDeadline = 0L,
        string lessonId = "", long classStartAt = 0L, long classEndScheduledAt = 0L)
    {
        if (BlockedByForceUpdate("joinAndOpen"))
        {
            _joining = false;
            JoinButton.IsEnabled = true;
            JoinButton.Content = "进入";
            return;
        }

        _joining = true;
        JoinButton.IsEnabled = false;
        JoinButton.Content = "验证中…";
        if (PrivacyConsentStore.PolicyStale)
        {
            AbortJoinForStalePolicy();
            return;
        }

        NordeLixLog.D($"onJoin roomId={roomId} uid={uid} role={(role == Role.Host ? "HOST" : "PARTICIPANT")}");
        string userName = DeviceMeta.UserName(role == Role.Host, hostName, participantName);
        if (string.IsNullOrWhiteSpace(MeetingTokenOrEnv()) && !EnsureMeetingLogin())
        {
            _joining = false;
            JoinButton.IsEnabled = true;
            JoinButton.Content = "进入";
            SetStatus("课堂需要登录后才能进入", true);
            EnsureHomeVisible();
            return;
        }

        try
        {
            JoinResult join = await ValidateJoinAsync(roomId, uid, role, false, userName, shortCode);
            // A conflict means the identity is active on another device. After the user agrees,
            // validation is repeated with the force flag, and a second conflict is treated as an
            // error.
            if (join.Conflict)
            {
                var answer = MessageBox.Show(this, "已在其他设备进入教室,确认踢出前序设备?", "小统智学",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    _joining = false;
                    JoinButton.IsEnabled = true;
                    JoinButton.Content = "进入";
                    SetStatus("已取消");
                    EnsureHomeVisible();
                    return;
                }
                join = await ValidateJoinAsync(roomId, uid, role, true, userName, shortCode);
                if (join.Conflict)
                    throw new InvalidOperationException("该身份存在活跃会话,踢出失败,请稍后再试");
            }

            if (join.LiveKit == null)
                throw new InvalidOperationException("课堂服务未下发实时音视频凭证,无法进入教室。请稍后重试;若持续出现,请联系管理员检查课堂 RTC 配置。");

            SetStatus("验证通过,进入教室…");

            // The identity is saved only when both token and user id are present. The server's
            // role is used when it gives one, otherwise the role is taken from the local value.
            if (join.UserToken.Length > 0 && join.UserId.Length > 0)
            {
                ReplayIdentityStore.Save(new ReplayIdentity
                {
                    UserId = join.UserId,
                    Role = join.UserRole.Length > 0 ? join.UserRole : role == Role.Host ? "HOST" : "PARTICIPANT",
                    Token = join.UserToken,
                    Exp = join.UserTokenExp,
                    Name = userName,
                });
            }
            if (role == Role.Participant && !string.IsNullOrEmpty(participantId))
                SaveParticipantId(participantId);

            RefreshTodoAsync();
            // Same 1.5 s wait for the video config and privacy recheck as on the meeting-number
            // path.
            await Task.WhenAny(_videoConfigTask, Task.Delay(1500));
            if (PrivacyConsentStore.PolicyStale)
            {
                AbortJoinForStalePolicy();
                return;
            }

            // A zero uid from the server keeps the uid computed locally. For example, if the
            // server returns 0 and the computed uid is 12345, the classroom opens with 12345.
            _joining = false;
            JoinButton.IsEnabled = true;
            JoinButton.Content = "进入";
            uint effectiveUid = join.Uid > 0u ? join.Uid : uid;
            OpenClassroomWindow(roomId, effectiveUid, role, join.RoomToken, join.SessionId, roomName, hostName,
                participantName, participantId, join.ClassEndAt, joinDeadline, join.LiveKit, shortCode, "", null,
                lessonId, classStartAt, classEndScheduledAt, join.Room, false);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("join failed: " + ex.Message);
            if (!IsExpectedJoinFailure(ex))
            {
                ErrorReporter.ReportError("join", "入室失败", ex, "home", new Dictionary<string, string>
                {
                    ["op"] = "join",
                    ["code"] = JoinErrorCode(ex),
                    ["roomId"] = roomId,
                });
            }
            _joining = false;
            JoinButton.IsEnabled = true;
            JoinButton.Content = "进入";
            SetStatus("");
            EnsureHomeVisible();
            // Code 30011 is shown as a home toast instead of a modal message box.
            if (ex is BizApiException biz && biz.Code == 30011)
            {
                ShowHomeToast(biz.Message);
                return;
            }
            MessageBox.Show(this, ex.Message, "小统智学");
        }
    }

    private void OnClassroomClosed(object sender, EventArgs e)
    {
        _classroom = null;
        // The suppress flag is set when an external short link closes the classroom to open
        // another one. It is used up here so that the next close shows home again.
        if (_suppressHomeReopen)
        {
            _suppressHomeReopen = false;
            return;
        }
        if (_closed)
            return;

        Show();
        Activate();
        TryPromptPendingReconsent();
        // Resuming is posted to the dispatcher so it runs after the close event has finished.
        Dispatcher.BeginInvoke(new Action(() => _ = ResumeHomeAfterSessionAsync()));
    }

    /// <summary>
    /// Runs login and replay again before loading business data. The pending meeting number is
    /// cleared before it is opened, so it is not opened a second time.
    /// </summary>
    private async Task ResumeHomeAfterSessionAsync()
    {
        if (!await EnsureLoginAndReplayAsync())
            return;
        if (_closed)
            return;

        LoadBusinessAfterLoginAsync();
        OpenPendingMeetingNo();
    }

    /// <summary>
    /// The deferred meeting number is cleared before it is opened, so it is not opened a second
    /// time.
    /// </summary>
    private void OpenPendingMeetingNo()
    {
        string pending = _pendingMeetingNo;
        if (pending == null)
            return;
        _pendingMeetingNo = null;
        OpenMeetingOrClass(pending);
    }

    private void EnsureHomeVisible()
    {
        if (_closed)
            return;
        if (!IsVisible)
            Show();
        Activate();
        TryPromptPendingReconsent();
    }

    /// <summary>
    /// True from OpenClassroomWindow until the classroom's Closed event.
    /// </summary>
    public bool InClassroom => _classroom != null;

    /// <summary>
    /// Handles a relaunch that carries no link by bringing the current window to the front.
    /// </summary>
    public void BringToFrontFromExternalLaunch()
    {
        if (_closed)
        {
            NordeLixLog.D("external launch: home window already closed, ignored");
            return;
        }
        NordeLixLog.D("external launch: plain relaunch, bringing window to front");
        BringToForeground();
    }

    public void HandleExternalShortCode(string code)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Unlike the meeting-number path, this is a blocking Invoke, so the calling thread
            // waits until the code has been handled.
            Dispatcher.Invoke(new Action(() => HandleExternalShortCode(code)));
            return;
        }
        if (_closed)
        {
            NordeLixLog.D("external launch ignored: home window closed, code=" + code);
            return;
        }

        BringToForeground();
        // While signed out, the code is put in the box and queued with false to mark a short code,
        // and login is started unless a session window is open.
        if (!LoginSatisfied && !LoginGateBypassed)
        {
            LinkBox.Text = code;
            _pendingGatedLaunches.Add((false, code));
            NordeLixLog.D("external launch: 未登录,课堂深链入队 code=" + code);
            if (_classroom != null)
                HostAwayToastWindow.ShowOver(_classroom, "收到课堂链接,离开教室后可在首页打开");
            if (!InSessionWindow)
                _ = EnsureLoginAndReplayAsync();
            return;
        }
        // A short code that arrives during a join is dropped, not deferred.
        if (_joining)
        {
            NordeLixLog.D("external launch ignored: joining in progress, code=" + code);
            return;
        }
        // Closes the open classroom so the new link can open. If the classroom is still set
        // afterwards, because the close was cancelled or threw, the flag is reset and the code is
        // dropped.
        bool closedClassroom = false;
        if (_classroom != null)
        {
            NordeLixLog.D("external launch: closing current classroom, code=" + code);
            _suppressHomeReopen = true;
            try
            {
                _classroom.Close();
            }
            catch (Exception ex)
            {
                NordeLixLog.D("external launch: close classroom failed: " + ex.Message);
            }
            if (_classroom != null)
            {
                _suppressHomeReopen = false;
                return;
            }
            closedClassroom = true;
        }

        LinkBox.Text = code;
        _ = closedClassroom ? ResolveAfterClassroomCloseAsync(code) : ResolveAndJoinAsync(code);
    }

    private async Task ResolveAfterClassroomCloseAsync(string code)
    {
        await ResolveAndJoinAsync(code);
        if (_classroom == null)
            EnsureHomeVisible();
    }

    /// <summary>
    /// Picks the target in this order: the open classroom, the first visible meeting window, then
    /// the home window. The native calls are skipped when the target has no window handle yet.
    /// </summary>
    private void BringToForeground()
    {
        if (_closed)
            return;

        MeetingWindow visibleMeeting = _meetingWindows.Values.FirstOrDefault(w => w.IsVisible);
        Window target = _classroom ?? (Window)visibleMeeting ?? this;
        if (target.WindowState == WindowState.Minimized)
            target.WindowState = WindowState.Normal;
        if (!target.IsVisible)
            target.Show();
        target.Activate();

        IntPtr hwnd = new WindowInteropHelper(target).Handle;
        if (hwnd == IntPtr.Zero)
            return;

        Win32.SetForegroundWindow(hwnd);
        // 先置顶再取消置顶，把窗口提到最前
        Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0, 67u);
        Win32.SetWindowPos(hwnd, Win32.HWND_NOTOPMOST, 0, 0, 0, 0, 19u);
    }

    /// <summary>
    /// Reloads the replay list when the button is clicked.
    /// </summary>
    private async void OnReplayRefreshClick(object sender, RoutedEventArgs e)
    {
        await RefreshReplayAsync();
    }
}
