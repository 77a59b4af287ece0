/*
 * Keeps the class end time for a live class and drives what depends on it: a countdown label and
 * HUD text, a single toast in the last ten minutes, and, for the host, an end-of-class dialog in
 * the last three minutes whose extend button posts to the server. A five-second heartbeat posts
 * the local uid and session, updates the end time, maximum end and auto-end flag, and leaves the
 * room when the server reports the class ended or the account kicked. _classEndNotifiedFor,
 * _classEndPromptedFor and _classEndDeclinedFor hold the end time each reminder last fired for, so
 * reminders repeat only after the end time changes. Video binding attaches local and remote views
 * to native host handles once they have a usable width, retrying on layout passes and on a short
 * timer. The remote-user callbacks keep the participant sets, overlays and bindings in step.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using MediaPipeNet.Tasks.Vision.FaceDetector;
using MediaPipeNet.Tasks.Vision.Core;
using MediaPipeNet.Core;
using MediaPipeNet.Tasks.Vision.PoseLandmarker;
using MediaPipeNet.Tasks.Vision.HandLandmarker;
using MediaPipeNet.Inference;
using MediaPipeNet.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using LivekitRtc;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WpfBrush = System.Windows.Media.Brush;
using System.Windows.Media;
using System.Windows.Threading;
using NordeLix;

namespace BrivoDor;

public partial class ClassroomWindow : System.Windows.Window, INordeLixEngineDelegate, IScreenShareDelegate, IScreenAnnotationDelegate
{
    // ===== 下课倒计时 & 延时(课堂结束时间上限)=====
    // 剩余 ≤10 分钟(且 >3 分钟)时弹一次 toast 提示可延时;剩余 ≤3 分钟时弹出「课程即将结束」弹窗(仅主持人)。
    // 无限制课堂不展示倒计时,也不拦截其它功能。
    private void UpdateClassCountdownUi()
    {
        // With no end time the diff becomes long.MinValue, but the return after the label update
        // keeps that value away from every threshold check below.
        long diff = _classEndAt > 0 ? _classEndAt - NowEpoch() : long.MinValue;
        string? text = _classEndAt > 0 ? ClassCountdownText(diff) : null;
        // A null text, whether from no end time or from ClassCountdownText, collapses the label.
        ClassCountdownLabel.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        if (text != null)
        {
            ClassCountdownLabel.Text = text;
            // Text starting with the remaining-time prefix gets the warning ink; any other
            // countdown text gets the danger brush.
            ClassCountdownLabel.Foreground = text.StartsWith("剩余")
                ? (WpfBrush)System.Windows.Application.Current.FindResource("WarnInk")
                : (WpfBrush)System.Windows.Application.Current.FindResource("CtrlStateDangerBg");
        }
        // The HUD is passed the same text, null included.
        _classInfoHudWindow?.SetCountdownText(text);

        if (_classEndAt <= 0) return;

        // 课程剩余 180s<diff≤600s 时 toast「课程还剩 分:秒…」(每轮最多 1 次)。
        if (diff > ClassEndPromptSeconds && diff <= ClassEndCountdownSeconds && _classEndNotifiedFor != _classEndAt)
        {
            // Recorded before the toast so each end time toasts once; e.g. diff 425 shows 07:05,
            // and later calls inside the window skip because the marker already equals
            // _classEndAt.
            _classEndNotifiedFor = _classEndAt;
            ShowClassEndNotice($"课程还剩 {diff / 60:00}:{diff % 60:00}，结束前 3 分钟可延时");
            NordeLixLog.D($"classEnd: 前 10 分钟 toast(下课时间={WallClock(_classEndAt)} 剩余={diff}s)");
        }

        // 剩余 ≤3 分钟(含 0 及之后)驱动「课程即将结束」弹窗,并刷新已打开弹窗的文案。
        if (diff <= ClassEndPromptSeconds)
        {
            // diff can be zero or negative here, so this path also covers the time after the end
            // has passed.
            PromptClassEndIfNeeded();
            var liveDlg = _classEndDialog;
            // An open dialog is refreshed on every call so its minutes and seconds keep counting;
            // PromptClassEndIfNeeded returns early while a dialog is open.
            if (liveDlg != null && liveDlg.IsVisible) UpdateClassEndDialogText(diff);
        }
    }

    private void ShowClassEndNotice(string text)
    {
        // The notice shows in the HUD and the status bar for five seconds, then the earlier status
        // text comes back.
        _classInfoHudWindow?.SetNotice(text);
        // ??= keeps the first saved status when notices overlap, so the restored text is the one
        // from before any notice.
        _statusBeforeNotice ??= StatusLabel.Text;
        StatusLabel.Text = text;
        // Stopping the earlier timer means only the newest notice restores the status.
        _classEndNoticeTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _classInfoHudWindow?.SetNotice(null);
            if (_statusBeforeNotice != null) StatusLabel.Text = _statusBeforeNotice;
            _statusBeforeNotice = null;
            // The identity check keeps an old timer from clearing the field after a newer notice
            // has replaced it.
            if (_classEndNoticeTimer == timer) _classEndNoticeTimer = null;
        };
        _classEndNoticeTimer = timer;
        timer.Start();
    }

    /// 应用一个(可能更新的)下课时间。
    /// 下课时间变化后清掉已提醒标记,允许再次经历「10 分钟 toast + 3 分钟可延时弹窗」提醒;
    /// 若弹窗正打开且尚未到点 → 收掉弹窗。
    private void ApplyClassEndAt(long value, string source)
    {
        // Zero, negative or unchanged values are ignored, so heartbeats repeating the same end
        // time don't reset the reminder markers.
        if (value <= 0 || value == _classEndAt) return;
        _classEndAt = value;
        long rem = value - NowEpoch();
        NordeLixLog.D($"classEnd: 有效下课时间 = {WallClock(value)}(来源 {source},剩余 {rem}s)");
        // Resetting all three markers lets the ten-minute toast and the three-minute dialog fire
        // again for the new end time.
        _classEndNotifiedFor = 0;
        _classEndPromptedFor = 0;
        _classEndDeclinedFor = 0; // 下课时间更新 → 新一轮，「不延时」不再沿用
        var dlg = _classEndDialog;
        // The dialog closes only while the new end is still in the future; closing runs its Closed
        // handler, which clears the field and resumes annotation.
        if (dlg != null && dlg.IsVisible && rem > 0)
        {
            NordeLixLog.D("classEnd: 下课时间已延时 → 收掉「课程即将结束」弹窗");
            _classEndDialog.Close();
        }
        // Refreshes the label at once so the new time shows immediately.
        UpdateClassCountdownUi();
    }

    /// 剩余 ≤3 分钟(或已超时)时弹出「课程即将结束」对话框,仅主持人。
    /// 「延时」请求服务端延时;「不延时」本轮不再弹。
    /// 共享中批注贴合层会压住主窗口,故先临时挂起批注、以贴合层为 owner,关闭时恢复。
    private void PromptClassEndIfNeeded()
    {
        // 仅主持人弹窗。
        if (Role != Role.Host) return;
        // Not joined, already left, or ending the class: no dialog.
        if (!_isJoined || _left) return;
        if (_endingClass) return;
        long end = _classEndAt;
        if (end <= 0) return;
        long remaining = end - NowEpoch();
        // More than 180 seconds left is too early for the dialog.
        if (remaining > ClassEndPromptSeconds) return;

        // 已到点且由服务端自动结束:只刷新已打开弹窗的文案,不再新弹。
        if (remaining <= 0 && _classEndAutoEnd)
        {
            var activeDlg = _classEndDialog;
            if (activeDlg != null && activeDlg.IsVisible) UpdateClassEndDialogText(remaining);
            return;
        }
        var exitingDlg = _classEndDialog;
        // An open dialog is never shown a second time; UpdateClassCountdownUi keeps its text
        // current.
        if (exitingDlg != null && exitingDlg.IsVisible) return;
        // 「我已操作」跳过:本轮已弹过 / 本轮已点过「不延时」。
        if (_classEndPromptedFor == end || _classEndDeclinedFor == end) return;
        // Marked before showing, so even a failed show counts as prompted and won't retry until
        // the end time changes.
        _classEndPromptedFor = end;

        // 共享中批注贴合层会压住主窗口,先临时挂起批注。
        SuspendAnnotationForDialog();
        // While sharing with an overlay, the overlay becomes the owner below so the dialog isn't
        // covered by it.
        var ownOverClose = _screenSharing && _overlayWindow != null;

        var dlg = new ClassEndDialogWindow();
        UpdateClassEndDialogText(dlg, remaining);
        dlg.ExtendRequested += () =>
        {
            NordeLixLog.D($"classEnd: 弹窗点「延时 {ClassExtendMinutes} 分钟」→ 请求服务端延时");
            // Annotation resumes, then the extend request is sent; a new future end time from the
            // server closes this dialog through ApplyClassEndAt.
            ResumeAnnotationForDialog();
            RequestClassExtend();
        };
        dlg.LaterRequested += () =>
        {
            // Declining is keyed to this end time, so any later changed end time clears it in
            // ApplyClassEndAt and the dialog can appear again.
            _classEndDeclinedFor = end; // 不延时 → 本轮不再弹
            NordeLixLog.D("classEnd: 弹窗点「不延时」→ 本轮不再弹,等待到点自动结束");
            StatusLabel.Text = "已选择不延时,课程将在 " + WallClock(end) + " 自动结束";
        };
        dlg.Closed += (_, _) =>
        {
            // The check keeps a closing old dialog from clearing the field after a newer one was
            // stored.
            if (_classEndDialog == dlg) _classEndDialog = null;
            // 结束课堂或已离室时关闭弹窗,不恢复批注。
            if (!_endingClass && !_left) ResumeAnnotationForDialog();
        };
        _classEndDialog = dlg;
        Window owner = !ownOverClose ? this : _overlayWindow!;
        try
        {
            dlg.ShowOver(owner);
            NordeLixLog.D($"classEnd: 「课程即将结束」弹窗已显示(下课时间={WallClock(end)} 剩余={remaining}s 共享中={ownOverClose} 顶栏倒计时={ClassCountdownLabel.Text})");
        }
        catch (Exception ex)
        {
            NordeLixLog.D("classEnd dialog: 弹出失败 " + ex.Message);
            // On a failed show the field is cleared and annotation resumed so it isn't left
            // suspended; _classEndPromptedFor stays set.
            _classEndDialog = null;
            dlg.Detach();
            ResumeAnnotationForDialog();
        }
    }

    private void UpdateClassEndDialogText(long remaining)
    {
        // Only a dialog that exists and is visible gets updated.
        if (_classEndDialog is { IsVisible: true } dlg) UpdateClassEndDialogText(dlg, remaining);
    }

    /// 「课程即将结束」弹窗文案:
    /// - 剩余>0:距离结束时间还有 分:秒,以及延时后的结束时间(已到最长时长则不可延时);
    /// - 剩余≤0:已到结束时间,按是否自动结束给出提示。
    private void UpdateClassEndDialogText(ClassEndDialogWindow dlg, long remaining)
    {
        long end = _classEndAt;
        if (end <= 0) return;
        string endClock = WallClock(end);
        // atMax holds only when a maximum is known and the end has reached it; with no maximum
        // (zero) extending stays possible.
        bool atMax = _classEndMaxAt > 0 && end >= _classEndMaxAt;
        // The extended end shown is end plus 600 seconds, capped by a known maximum; e.g. end
        // 10:00:00 with max 10:06:00 shows 10:06:00, with no max 10:10:00. At the maximum the
        // value is zero and shows as a dash.
        long maxAt = atMax ? 0 : Math.Min(end + ClassExtendMinutes * 60, _classEndMaxAt > 0 ? _classEndMaxAt : end + ClassExtendMinutes * 60);
        string maxClock = maxAt > 0 ? WallClock(maxAt) : "—";
        if (remaining <= 0)
        {
            // Past the end with auto-end both actions are disabled since the server finishes the
            // class; without auto-end both stay enabled.
            dlg.SetBodyText(_classEndAutoEnd ? "已到结束时间,正在结束…" : $"已到结束时间,可延时 {ClassExtendMinutes} 分钟。");
            dlg.SetHintText(_classEndAutoEnd ? "不操作也会在几秒内自动结束。" : "服务端未开启自动结束,请手动结束课程。");
            dlg.SetActionEnabled(!_classEndAutoEnd, !_classEndAutoEnd);
        }
        else
        {
            // remaining is positive in this branch, so Math.Max is only a floor; e.g. 125 seconds
            // gives 02:05.
            string mmss = $"{Math.Max(0, remaining) / 60:00}:{Math.Max(0, remaining) % 60:00}";
            if (atMax)
            {
                dlg.SetBodyText($"距离结束时间({endClock})还有 {mmss}。已到最长时长,无法继续延时。");
                dlg.SetHintText("已到最长时长,无法继续延时;到点将自动结束。");
            }
            else
            {
                dlg.SetBodyText($"距离结束时间({endClock})还有 {mmss}。延时 {ClassExtendMinutes} 分钟后,结束时间顺延至 {maxClock}。");
                dlg.SetHintText(_classEndAutoEnd ? "不延时或不做选择,课程将在 " + endClock + " 自动结束。" : "不延时:课程到点后需手动结束。");
            }
            // The second flag follows atMax, so at the maximum only the first action stays
            // enabled.
            dlg.SetActionEnabled(true, !atMax);
        }
    }

    /// 点击「延时」→ POST /api/v1/rooms/extend,
    /// body {"roomId","uid","sessionId","minutes","baseEndAt"}。
    /// 成功:data.classEndAt 为延后时间(epoch 秒)→ 立即应用(顶栏刷新 + 允许再提醒);失败给出提示。
    private async void RequestClassExtend()
    {
        // The flag drops clicks while a request runs; the finally block clears it on every path.
        if (_classExtendInFlight) return;
        _classExtendInFlight = true;
        try
        {
            var client = NordeLixApi.MakeSession();
            var body = new { roomId = RoomId, uid = _localUid, sessionId = _loginSessionId, minutes = ClassExtendMinutes, baseEndAt = _classEndAt };
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // Requests over 15 seconds are cancelled and land in the catch block.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var resp = await client.PostAsync("https://api.server.example/api/v1/rooms/extend", content, cts.Token);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing code, nonzero code or missing data object counts as refused; a code that
            // isn't a number makes GetInt32 throw and goes to the catch.
            if (!root.TryGetProperty("code", out var codeEl) || codeEl.GetInt32() != 0 || !root.TryGetProperty("data", out var data))
            {
                int code = root.TryGetProperty("code", out var c2) ? c2.GetInt32() : -1;
                string? msg = root.TryGetProperty("message", out var m) ? m.GetString() : null;
                NordeLixLog.D($"classEnd: 延时被拒 code={code} msg={msg}");
                // 这两个错误码表示无法延时 → 关掉弹窗。
                if (code == 30023 || code == 30018) DismissClassEndDialog();
                MessageBox.Show(this, msg ?? "延时失败,请重试或直接结束课堂", "在线课堂");
                return;
            }
            long newEnd = data.TryGetProperty("classEndAt", out var ce) ? ce.GetInt64() : 0;
            bool capped = data.TryGetProperty("capped", out var cap) && cap.GetBoolean();
            // A missing extended flag counts as true; when false the status text reports the end
            // as already moved by someone else.
            bool extended = !data.TryGetProperty("extended", out var ex) || ex.GetBoolean();
            // Maximum and auto-end are stored before ApplyClassEndAt so the countdown and dialog
            // text it refreshes use the new limits.
            if (data.TryGetProperty("maxEndAt", out var mx) && mx.ValueKind == JsonValueKind.Number) _classEndMaxAt = mx.GetInt64();
            if (data.TryGetProperty("autoEnd", out var ae) && ae.ValueKind is JsonValueKind.True or JsonValueKind.False) _classEndAutoEnd = ae.GetBoolean(); // 自动结束开关即时生效
            int extMinutes = data.TryGetProperty("extendedMinutes", out var em) ? em.GetInt32() : 0;
            NordeLixLog.D($"classEnd: 服务端已延长 → classEndAt={(newEnd > 0 ? WallClock(newEnd) : "-")} capped={capped} 累计延长={extMinutes}分钟");
            // A zero or unchanged classEndAt leaves state as it was, since ApplyClassEndAt ignores
            // both; the status text below still updates for a nonzero value.
            ApplyClassEndAt(newEnd, "extend");
            if (newEnd > 0)
            {
                // Checked in order: not extended, then capped, then the plain extension message.
                StatusLabel.Text = !extended
                    ? "已由其他人延时,结束时间 " + WallClock(newEnd)
                    : capped
                        ? "已延时到 " + WallClock(newEnd) + "(已到课程链接有效期上限)"
                        : $"已延时 {ClassExtendMinutes} 分钟,下课时间 {WallClock(newEnd)}";
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("classEnd: 延长请求失败 " + ex.Message);
            ErrorReporter.ReportError("network", "课堂延时请求失败", ex, "classroom",
                new Dictionary<string, string> { ["roomId"] = RoomId });
            MessageBox.Show(this, "延长失败,请重试或直接结束课堂", "在线课堂");
        }
        finally { _classExtendInFlight = false; }
    }

    /// 收掉已弹出的「课程即将结束」弹窗。
    private void DismissClassEndDialog()
    {
        var dlg = _classEndDialog;
        // Closing runs the dialog's Closed handler, which clears _classEndDialog.
        if (dlg != null && dlg.IsVisible) dlg.Close();
    }

    private void StartHeartbeat()
    {
        // Only one heartbeat timer runs; repeated calls do nothing.
        if (_heartbeatTimer != null) return;
        // 每 5s 心跳:回传本端 uid + sessionId,同步下课时间/自动结束开关,并检测课程结束与被踢
        _heartbeatTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(HeartbeatIntervalSeconds) };
        _heartbeatTimer.Tick += async (_, _) =>
        {
            // A request can last 15 seconds against a 5-second tick, so ticks are skipped while
            // one is pending; the finally block reopens the flag.
            if (Interlocked.CompareExchange(ref _heartbeatInFlight, 1, 0) != 0) return;
            try {
            var client = NordeLixApi.MakeSession();
            var body = new { roomId = RoomId, uid = _localUid, sessionId = _loginSessionId };
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var resp = await client.PostAsync("https://api.server.example/api/v1/heartbeat", content, cts.Token);
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Responses with a nonzero code or no data are ignored; network and parse errors are
            // only logged.
            if (root.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() == 0
                && root.TryGetProperty("data", out var data))
            {
                // data.ended=true 表示课程已结束,本端离室;endedReason="timeout" 时提示已到结束时间。
                long eMaxAt = data.TryGetProperty("maxEndAt", out var eme) && eme.ValueKind == JsonValueKind.Number ? eme.GetInt64() : 0;
                // Every value is copied out of the JsonElements here because the document is
                // disposed when this scope ends, before the queued dispatcher action runs.
                bool? eAutoEnd = data.TryGetProperty("autoEnd", out var eae) && eae.ValueKind is JsonValueKind.True or JsonValueKind.False ? eae.GetBoolean() : null;
                long cls = data.TryGetProperty("classEndAt", out var ce) && ce.ValueKind == JsonValueKind.Number ? ce.GetInt64() : 0;
                // GetBoolean throws on a non-boolean ended or kicked value, and the whole
                // heartbeat is then logged as failed.
                bool ended = data.TryGetProperty("ended", out var ed) && ed.GetBoolean();
                string? endedReason = data.TryGetProperty("endedReason", out var er) ? er.GetString() : null;
                bool kicked = data.TryGetProperty("kicked", out var k) && k.GetBoolean();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Limits are applied before the end time so ApplyClassEndAt's refresh sees
                    // them; ended takes precedence over kicked.
                    if (eMaxAt > 0) _classEndMaxAt = eMaxAt; // 服务端限制上限,提示与延时按钮据此判断是否已到上限
                    if (eAutoEnd.HasValue) _classEndAutoEnd = eAutoEnd.Value; // 服务端随心跳下发自动结束开关,变化即生效
                    if (cls > 0) ApplyClassEndAt(cls, "heartbeat");
                    if (ended) HandleServerEnded(endedReason);
                    else if (kicked) OnKicked("heartbeat");
                }));
            }
            } catch (Exception ex) { NordeLixLog.D("heartbeat failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref _heartbeatInFlight, 0); }
        };
        _heartbeatTimer.Start();
        NordeLixLog.D($"heartbeat started (every {HeartbeatIntervalSeconds}s)");
    }

    // 心跳 data.ended=true → 服务端已结束课程,本端退出教室(正在结束或已离室时忽略)。
    // endedReason=="timeout" →「课程已到结束时间,你已退出教室」,其余 →「课程已结束,你已退出教室」。
    private void HandleServerEnded(string? reason)
    {
        // Ignored once the room is left or a local end is under way.
        if (_left || _endingClass) return;
        NordeLixLog.D($"classEnded: 心跳 ended=true(reason={reason ?? "-"}) → 离室");
        // Neither _endingClass nor _left is set yet, so the dialog's Closed handler still resumes
        // annotation.
        DismissClassEndDialog();
        string msg = reason == "timeout" ? "课程已到结束时间,你已退出教室" : "课程已结束,你已退出教室";
        StatusLabel.Text = msg;
        _classInfoHudWindow?.SetNotice(msg);
        // The 400 ms delay lets the status and HUD notice show before closing; the tick rechecks
        // _left in case the room was left meanwhile.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (_left) return;
            Close();
            PromptRating();
        };
        timer.Start();
    }

    private void OnKicked(string source)
    {
        // _kickPromptShown makes this run once however many sources report the kick.
        if (_kickPromptShown || _left) return;
        _kickPromptShown = true;
        // Stopping the heartbeat first keeps later ticks from reporting the kick again while the
        // modal box is open.
        _heartbeatTimer?.Stop();
        _heartbeatTimer = null;
        StatusLabel.Text = "该账号已在其他设备进入教室,此设备已被踢出";
        NordeLixLog.D($"classroom: 被踢({source}),先完整离室关 RTC(不等弹窗)再提示 " +
                      $"room={RoomId} uid={_localUid}");
        // 共享批注中贴合层会压住模态框:先挂起批注、离室关 RTC,再以贴合层(否则主窗口)为 owner 弹窗。
        SuspendAnnotationForDialog();
        // Only a sharing host with an overlay uses it as owner; everyone else gets the main
        // window.
        var dlgOwner = (Role == Role.Host && _screenSharing && _overlayWindow != null) ? (Window)_overlayWindow : (Window)this;
        // MessageBox.Show blocks until dismissed, so leaving runs first and RTC closes without
        // waiting for the user.
        if (!_left) LeaveInternal();
        System.Windows.MessageBox.Show(dlgOwner, "该账号已在其他设备进入教室,此设备已被踢出", "在线课堂");
        // Close runs only while the window is still loaded.
        if (IsLoaded) Close();
    }

    private void StartVideoLayoutWatchdog()
    {
        // step counts one-second ticks; after the sixth the timer stops and one last bind is
        // tried.
        int step = 0;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        t.Tick += (__, _) =>
        {
            step++;
            // Errors while reading sizes are swallowed so they never stop the count.
            try
            {
                NordeLixLog.D($"video布局[{step}s]: 面板={DualVideoPanel.ActualWidth:F0}x{DualVideoPanel.ActualHeight:F0} " +
                              $"远端瓦片={RemoteVideoTile.ActualWidth:F0}x{RemoteVideoTile.ActualHeight:F0} " +
                              $"远端控件={RemoteVideoHost.ActualWidth:F0}x{RemoteVideoHost.ActualHeight:F0} " +
                              $"宿主HWND宽={Win32.VideoHostWidth(RemoteVideoHost.Handle)} " +
                              $"已绑本地={_localVideoBound} 已绑远端={_remoteVideoBound} 回调次数={_videoBindAttempts}");
            }
            catch { }
            if (step >= 6)
            {
                t.Stop();
                TryBindVideosNow();
                NordeLixLog.D($"video布局[结束]: 已绑本地={_localVideoBound} 已绑远端={_remoteVideoBound}");
            }
        };
        t.Start();
    }

    /// 入室后延迟检查摄像头数量;引擎不支持设备枚举时跳过(不提示)。
    private void CheckCameraAfterJoinDeferred()
    {
        // The engine is rechecked in the tick because it can be null by the time the 1.5 seconds
        // pass.
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            if (_engine == null) return;
            if (!_engine.SupportsDeviceEnumerationFor(DeviceType.Camera))
            {
                NordeLixLog.D("join: 当前引擎不支持摄像头枚举,跳过摄像头数量自检");
                return;
            }
            int n = _engine.EnumerateDevices(DeviceType.Camera).Count;
            NordeLixLog.D($"join: 入室后摄像头数={n}");
            // Only a count of zero changes the status.
            if (n == 0) StatusLabel.Text = "未检测到摄像头设备,视频不可用(可连接摄像头后重新进入教室)";
        };
        t.Start();
    }

    private void EnsureVideoBindingWhenReady()
    {
        // 兜底:部分环境 Loaded 时视频容器尚无尺寸,LayoutUpdated 持续重绑直到绑定成功
        TryBindVideosNow();
        // The handler is subscribed once; later calls only try binding immediately.
        if (_videoBindingHooked) return;
        _videoBindingHooked = true;
        // LayoutUpdated fires after layout passes, so binding is retried as sizes change;
        // TryBindVideosNow caps the attempts.
        LayoutUpdated += (_, _) => TryBindVideosNow();
    }

    /// 宿主可绑定的客观条件:没离室、远端流/本端共享、容器有效尺寸;状态变化时重试,LayoutUpdated 只做兜底
    private void TryBindVideosNow()
    {
        if (_engine == null || _left) return;
        if (!RemoteShareUiActive) return; // 无远端共享/本端共享时不绑视频
        // Counted before the cap check, so every call after the 3000th returns at once, bound or
        // not.
        _videoBindAttempts++;
        if (_videoBindAttempts > 3000) return;
        try
        {
            // Each view binds at most once until its flag is cleared, as UserJoined does for a new
            // remote stream.
            if (!_localVideoBound)
            {
                var localHost = LocalVideoHost?.Handle ?? IntPtr.Zero;
                if (Win32.IsRenderableVideoHost(localHost))
                {
                    _engine.SetupLocalVideo(localHost);
                    _localVideoBound = true;
                    NordeLixLog.D($"video: 布局就绪后绑定本地 hwnd=0x{localHost.ToInt64():X} 宽={Win32.VideoHostWidth(localHost)} 第{_videoBindAttempts}次回调");
                }
            }
            // A zero remote uid means there is no remote user to show.
            if (_remoteUid != 0 && !_remoteVideoBound)
            {
                var remoteHost = RemoteVideoHost?.Handle ?? IntPtr.Zero;
                if (Win32.IsRenderableVideoHost(remoteHost))
                {
                    _engine.SetupRemoteVideo(remoteHost, _remoteUid);
                    _remoteVideoBound = true;
                    NordeLixLog.D($"video: 布局就绪后绑定远端 uid={_remoteUid} hwnd=0x{remoteHost.ToInt64():X} 宽={Win32.VideoHostWidth(remoteHost)} 第{_videoBindAttempts}次回调");
                }
            }
        }
        catch (Exception ex)
        {
            // If the engine throws, the bound flag stays false and the next call tries again.
            NordeLixLog.D("video: 布局后绑定异常(忽略): " + ex.Message);
        }
    }

    /// SetupRemoteVideo 之前强制同步布局:瓦片/控件 ActualWidth=0 时宿主宽为 0,视频会渲染到看不见的位置。
    private void EnsureVideoHostsLaidOut()
    {
        try
        {
            // Nothing to lay out before the window is loaded.
            if (!IsLoaded) return;
            LocalVideoHost?.UpdateLayout();
            RemoteVideoHost?.UpdateLayout();
            // UpdateLayout runs measure and arrange synchronously, so the ActualWidth values
            // logged and the host widths checked afterwards match the current layout.
            UpdateLayout();
            NordeLixLog.D($"video尺寸: 窗口 state={WindowState} vis={IsVisible} " +
                          $"面板={DualVideoPanel.ActualWidth:F0}x{DualVideoPanel.ActualHeight:F0} " +
                          $"本地瓦片={LocalVideoTile.ActualWidth:F0}x{LocalVideoTile.ActualHeight:F0} " +
                          $"远端瓦片={RemoteVideoTile.ActualWidth:F0}x{RemoteVideoTile.ActualHeight:F0} " +
                          $"本地控件={LocalVideoHost.ActualWidth:F0}x{LocalVideoHost.ActualHeight:F0} " +
                          $"远端控件={RemoteVideoHost.ActualWidth:F0}x{RemoteVideoHost.ActualHeight:F0}");
        }
        catch (Exception ex)
        {
            NordeLixLog.D("video: 强制布局失败(忽略): " + ex.Message);
        }
    }

    /// 绑定远端视频渲染容器:先强制布局。容器暂无可用 HWND/宽度时,用短定时器重试。
    private void BindRemoteVideoWithRetry(uint uid, Func<nint> hostProvider, string where)
    {
        // The provider is read now and again on each retry, so the current handle is used each
        // time.
        var host = hostProvider();
        EnsureVideoHostsLaidOut();
        var ok = Win32.IsRenderableVideoHost(host);
        var w = Win32.VideoHostWidth(host);
        NordeLixLog.D($"video: 绑定远端 uid={uid} host={where} hwnd=0x{host.ToInt64():X} 宽={w} 可用={ok}");
        if (ok)
        {
            _engine?.SetupRemoteVideo(host, uid);
            StopRemoteBindRetry();
            return;
        }
        // A new call restarts the count and replaces uid, provider and label, so only the latest
        // remote is retried.
        _remoteBindRetryCount = 0;
        _remoteBindRetry ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _remoteBindRetry.Stop();
        // Removing before adding keeps exactly one handler on the reused timer.
        _remoteBindRetry.Tick -= OnRemoteBindRetryTick;
        _remoteBindRetry.Tick += OnRemoteBindRetryTick;
        _remoteBindRetryUid = uid;
        _remoteBindRetryProvider = hostProvider;
        _remoteBindRetryWhere = where;
        // Ticks every 300 ms; with the limit of 12 failures it gives up after about 3.6 seconds.
        _remoteBindRetry.Start();
    }
    private void OnRemoteBindRetryTick(object? sender, EventArgs e)
    {
        // Without the share UI there is nothing to bind into, so retrying stops.
        if (!RemoteShareUiActive)
        {
            StopRemoteBindRetry();
            return;
        }
        var host = _remoteBindRetryProvider?.Invoke() ?? IntPtr.Zero;
        if (Win32.IsRenderableVideoHost(host))
        {
            NordeLixLog.D($"video: 重试成功 uid={_remoteBindRetryUid} hwnd=0x{host.ToInt64():X} 宽={Win32.VideoHostWidth(host)} 第{_remoteBindRetryCount + 1}次 host={_remoteBindRetryWhere}");
            _engine?.SetupRemoteVideo(host, _remoteBindRetryUid);
            StopRemoteBindRetry();
            return;
        }
        _remoteBindRetryCount++;
        // e.g. the first failure sets the count to 1; the twelfth reaches 12 and stops the timer.
        if (_remoteBindRetryCount >= 12)
        {
            NordeLixLog.D($"video: 重试 12 次宿主仍不可用 hwnd=0x{host.ToInt64():X} 宽={Win32.VideoHostWidth(host)} host={_remoteBindRetryWhere} —— 远端视频无法渲染");
            StopRemoteBindRetry();
        }
    }
    private void StopRemoteBindRetry()
    {
        _remoteBindRetry?.Stop();
        // Clearing the provider makes a stray tick resolve to IntPtr.Zero.
        _remoteBindRetryProvider = null;
        _remoteBindRetryCount = 0;
    }

    public void UserJoined(INordeLixEngine engine, User user)
    {
        StatusLabel.Text = $"远端加入 uid={user.Uid}";
        // The latest joiner becomes _remoteUid, the uid TryBindVideosNow binds.
        _remoteUid = user.Uid;
        _remoteNames[user.Uid] = user.Name ?? "";
        _remoteRoles[user.Uid] = user.Role;
        var wasEmpty = _remoteUids.Count == 0;
        // HashSet.Add returns false for a uid already present, so a repeated join neither logs nor
        // updates the count; the offline dialog is dismissed only when someone joins an empty
        // room.
        if (_remoteUids.Add(user.Uid)) { NordeLixLog.D($"participants: online={_remoteUids.Count} (joined uid={user.Uid})"); UpdateOnlineParticipantsUi(); if (wasEmpty) DismissOfflineDialogOnRejoin(); }
        _remoteVideoBound = false; // 新远端流:下次布局回调重新绑定
        _interactiveVideoOff = false; // 新远端:重置互动视频关闭状态
        SyncInteractiveVideoStreams();
        _remoteLeft = false;   // 对方回来了,取消"对方已离开教室"
        _remoteCameraOff = false;
        _remoteCameraOn.Remove(user.Uid); // 新远端:相机状态未知,重置
        UpdateCameraOffOverlays();
        SyncMembersPanel(null);
        RebuildMemberWall(true);
        // 学生端已举手:新远端加入后补发一次举手信号
        if (Role == Role.Participant && _handRaised) _engine?.SendHandSignal(NordeLix.HandSignal.Raise);
        // A sharing host with a share-panel handle binds the remote view there; otherwise the
        // share overlay is used when active, and with neither no binding is attempted.
        if (Role == Role.Host && _screenSharing && _shareDockHosts.TryGetValue(ShareDockRemote, out var dockHost) && dockHost.Handle != IntPtr.Zero)
            BindRemoteVideoWithRetry(user.Uid, () => _shareDockHosts.TryGetValue(ShareDockRemote, out var h) ? h.Handle : IntPtr.Zero, "共享面板");
        else if (RemoteShareUiActive)
            BindRemoteVideoWithRetry(user.Uid, () => RemoteVideoHost.Handle, "共享浮层");
        NordeLixLog.D($"userJoined uid={user.Uid}");
    }

    public void UserLeft(INordeLixEngine engine, uint uid, UserLeftReason reason)
    {
        // 对方离开教室的提示:主持人与学生都展示
        StatusLabel.Text = Role == Role.Host ? "参会者已退出教室" : "主持人已退出教室";
        var wasNonEmpty = _remoteUids.Count > 0;
        // The all-offline prompt fires only on the change from some remote users to none; an
        // unknown uid changes nothing.
        if (_remoteUids.Remove(uid)) { NordeLixLog.D($"participants: online={_remoteUids.Count} (left uid={uid})"); UpdateOnlineParticipantsUi(); if (wasNonEmpty && _remoteUids.Count == 0) PromptAllParticipantsOffline(); }
        // _remoteUid clears only when the leaver is the tracked remote.
        if (_remoteUid == uid) _remoteUid = 0;
        _remoteNames.Remove(uid);
        _remoteRoles.Remove(uid);
        _remoteCameraOn.Remove(uid);
        // Set on any departure, even while other remote users remain.
        _remoteLeft = true;
        _remoteCameraOff = false;
        UpdateCameraOffOverlays();
        SyncMembersPanel(null);
        RebuildMemberWall(true);
        // Any departure clears the host's raised-hand indicator.
        if (Role == Role.Host && _remoteHandRaised)
        {
            _remoteHandRaised = false;
            UpdateHandUi();
        }
    }

}
