/*
 * Handles the classroom window's annotation toggling, the leave and end-class flows, join notices
 * over the stage, the elapsed timer, the participant count and the final teardown. Button handlers
 * route through guards on role, room features and share state before they start or stop an
 * annotation session on _annotationService. Host leave choices go through a chain of
 * LeaveChoiceDialogWindow instances, and the current one is tracked in _leaveChoiceDialog. Closing
 * the window runs LeaveInternal and then ReleaseOverlayWindows. The shared _endingClass and _left
 * flags keep a second leave, end or teardown from running once the first has started.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Logging.Abstractions;
using NordeLix;
using System.Diagnostics.CodeAnalysis;
using BrivoDor;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using BrivoDor.Meeting;

namespace BrivoDor;

public partial class ClassroomWindow
{
    /// <summary>
    /// Host and participant take separate paths. A host needs both an overlay window and an active
    /// share, and the button flips between on and off. A participant can always exit annotation,
    /// but entering it needs host permission and an active share.
    /// </summary>
    private void OnAnnotationToggled(object sender, RoutedEventArgs e)
    {
        if (!_features.AnnotationRelay)
        {
            StatusLabel.Text = "当前房间不支持标注";
            return;
        }

        if (Role == Role.Host)
        {
            if (_overlayWindow == null)
            {
                StatusLabel.Text = _screenSharing ? "本次共享不能标注,停止后重新共享即可" : "请先开启屏幕共享再标注";
                return;
            }
            if (!_screenSharing)
            {
                StatusLabel.Text = "请先开启屏幕共享再标注";
                return;
            }
            // When annotation is being turned on, the floating toolbar is set to Pen, so the first
            // stroke draws with a real tool.
            if (!_annotating) _toolbarWindow?.SelectTool(AnnotationTool.Pen);
            SetAnnotationEnabled(!_annotating);
            return;
        }

        // Exiting is checked before permission, so a participant whose permission was withdrawn
        // can still leave annotation mode.
        if (_annotating) { ExitParticipantAnnotation(); return; }
        if (!_participantAnnotAllowed)
        {
            StatusLabel.Text = "主持人未开放参会者标注";
            return;
        }
        if (!_screenSharing) { StatusLabel.Text = "请先开启屏幕共享再标注"; return; }
        StartParticipantAnnotation();
    }

    /// <summary>
    /// Leaves the channel joined (_participantAnnotationJoined stays true) and only sets the tool
    /// to None. Re-entering through StartParticipantAnnotation therefore skips starting the service
    /// again.
    /// </summary>
    private void ExitParticipantAnnotation()
    {
        if (Role != Role.Participant || !_annotating) return;
        _annotating = false;
        AnnotationButton.Content = "标注";
        UpdateParticipantAnnotationToolbarVisibility();
        _annotationService?.SetTool(AnnotationTool.Pointer);
        UpdateParticipantAnnotEntry();
        NordeLixLog.D("annot: 参会者端退出标注模式");
    }

    /// <summary>
    /// Idempotent through _participantAnnotationJoined. It starts the service as a read-only client
    /// (IsAnnotator = false) with the fixed default video size, so the participant can receive
    /// strokes before being allowed to draw.
    /// </summary>
    private void JoinParticipantAnnotationChannel()
    {
        if (!_features.AnnotationRelay) return;
        if (_participantAnnotationJoined) return;
        var transport = new WsAnnotationTransport("wss://vmedia.example");
        var cfg = new ScreenAnnotationConfig(RoomId, $"win-{Uid}", transport) { RoomToken = RoomToken, IsAnnotator = false };
        _annotationService?.Start(cfg);
        _annotationService?.OnVideoSizeChanged(1536, 864);
        _participantAnnotationJoined = true;
        NordeLixLog.D("annot: 参会者端加入标注通道(只读,待主持人授权)");
    }

    /// <summary>
    /// Joins the channel with the same read-only config as JoinParticipantAnnotationChannel if that
    /// has not happened yet. It then pushes the in-window AnnotationToolbar's tool, color and
    /// stroke width to the service before the UI switches to annotating.
    /// </summary>
    private void StartParticipantAnnotation()
    {
        if (!_features.AnnotationRelay) return;
        if (!_participantAnnotationJoined)
        {
            var transport = new WsAnnotationTransport("wss://vmedia.example");
            var cfg = new ScreenAnnotationConfig(RoomId, $"win-{Uid}", transport) { RoomToken = RoomToken, IsAnnotator = false };
            _annotationService?.Start(cfg);
            _annotationService?.OnVideoSizeChanged(1536, 864);
            _participantAnnotationJoined = true;
        }
        _annotationService?.SetTool(AnnotationToolbar.CurrentTool);
        _annotationService?.SetColor(AnnotationToolbar.SelectedColor);
        _annotationService?.SetStrokeWidth(AnnotationToolbar.CurrentStrokeWidth);
        _annotating = true;
        AnnotationButton.Content = "退出标注";
        UpdateParticipantAnnotationToolbarVisibility();
        NordeLixLog.D("annot: 参会者端进入标注模式(主持人已授权)");
    }

    /// <summary>
    /// Unlike the participant path, the host starts the service as annotator and binds it to the
    /// current share session id. The video size comes from the overlay window, so strokes map onto
    /// the shared area.
    /// </summary>
    private void StartHostAnnotation()
    {
        if (!_features.AnnotationRelay) return;
        var transport = new WsAnnotationTransport("wss://vmedia.example");
        var cfg = new ScreenAnnotationConfig(RoomId, $"win-{Uid}", transport)
        {
            SessionId = _shareSessionId, RoomToken = RoomToken, IsAnnotator = true,
        };
        _annotationService?.Start(cfg);
        NordeLixLog.D("annot: 启动 service sessionId=" + (_shareSessionId ?? "nil"));
        // The overlay's width and height are cast to int, which truncates: an overlay 1535.6 wide
        // reports 1535. With no overlay, the same fixed default size as the participant path is
        // used.
        var vSize = _overlayWindow == null ? (1536, 864) : ((int)_overlayWindow.Width, (int)_overlayWindow.Height);
        _annotationService?.OnVideoSizeChanged(vSize.Item1, vSize.Item2);
        _annotationService?.SetTool(CurrentToolFromFloating());
        // When there is no floating toolbar, the service falls back to Pen, the toolbar's default
        // color and a stroke width of 0.01.
        _annotationService?.SetColor(_toolbarWindow?.SelectedColor ?? AnnotationToolbarControl.DefaultColor);
        _annotationService?.SetStrokeWidth(_toolbarWindow?.CurrentStrokeWidth ?? 0.01);
        _annotationServiceStarted = true;
    }

    private AnnotationTool CurrentToolFromFloating() => _toolbarWindow?.CurrentTool ?? AnnotationTool.Pen;

    /// <summary>
    /// Once an end or away flow has set _endingClass, further clicks on leave are ignored.
    /// </summary>
    private void OnLeaveClick(object sender, RoutedEventArgs e)
    {
        if (_endingClass) return;
        if (Role == Role.Host)
        {
            ShowLeaveChoice();
            return;
        }
        ShowParticipantLeaveConfirm();
    }

    /// <summary>
    /// Participant confirmation is built by hand instead of through CreateLeaveChoiceDialog, so
    /// choices never reach OnLeaveChoiceMade. The local choice starts as Cancel, so closing the
    /// dialog without a button counts as staying, and only Away closes the classroom.
    /// </summary>
    private void ShowParticipantLeaveConfirm()
    {
        // A visible leave dialog blocks a second one from opening.
        if (_leaveChoiceDialog is { IsVisible: true }) return;
        var dlg = new LeaveChoiceDialogWindow();
        var choice = LeaveChoiceDialogWindow.Choice.Cancel;
        dlg.ChoiceMade += c => { choice = c; };
        dlg.Closed += (_, _) =>
        {
            // The field is cleared only if it still points at this dialog, because a newer dialog
            // may have replaced it.
            if (ReferenceEquals(_leaveChoiceDialog, dlg)) _leaveChoiceDialog = null;
            dlg.Detach();
            if (choice != LeaveChoiceDialogWindow.Choice.Away) return;
            NordeLixLog.D("leaveChoice: 参会者确认离开教室");
            if (!_left) Close();
        };
        _leaveChoiceDialog = dlg;
        dlg.SetContent("离开教室?", "离开后课程仍在继续,你可以用原链接重新进入教室。", false,
            ("再想想", LeaveChoiceDialogWindow.Choice.Cancel),
            ("确认离开", LeaveChoiceDialogWindow.Choice.Away));
        dlg.ShowOver(this);
    }

    /// <summary>
    /// 主持人点窗口 × 。三选一:
    /// A「什么都不选(再想想)」— 关窗、留在教室,课程继续、参会者在线
    /// B「离开一下」— 只是主持人本人暂时离开,课程继续、参会者保持在线;广播「主持人暂时离开」信令,参会者仍能用原链接进教室
    /// C「结束课程」— 结束这节课本身:广播课堂结束信令 → 上报服务端下课标记 → 本地退出(等同「结束课堂」)
    /// 双确认(可回来时间卡片):
    ///   选「离开一下」时,若此刻距 joinDeadline 已不足 120 秒(已过点或即将到点)→ 先弹二次确认框
    ///   明示「离开后就回不来了」;主持人仍坚持则真正离开(只是少一段软提示,不因此拦销)。
    /// </summary>
    private void ShowLeaveChoice()
    {
        // Annotation stays suspended while the dialog is up. It is resumed on Cancel or when the
        // dialog fails to show; Away and End lead to closing the window instead.
        SuspendAnnotationForDialog();
        var dlg = CreateLeaveChoiceDialog(expiryConfirm: false);
        dlg.SetContent("结束这节课?", LeaveChoiceBody(), false,
            ("再想想", LeaveChoiceDialogWindow.Choice.Cancel),
            ("离开一下", LeaveChoiceDialogWindow.Choice.Away),
            ("结束课程", LeaveChoiceDialogWindow.Choice.End));
        ShowLeaveChoiceWindow(dlg);
    }

    /// <summary>
    /// Builds the body in three parts. The explanation of both choices is always there. The
    /// re-entry deadline paragraph is added only when _joinDeadline is positive, and the
    /// online-count paragraph only when at least one participant is online.
    /// </summary>
    private string LeaveChoiceBody()
    {
        var sb = new StringBuilder();
        sb.Append("「离开一下」只是你本人离开教室,课程继续、参会者留在教室里等你;")
            .Append("「结束课程」则整节课结束,所有人退出,链接将不能再进入。");
        if (_joinDeadline > 0) sb.Append("\n\n选择「离开一下」后,最晚 ").Append(WallClock(_joinDeadline)).Append(" 前可用原链接回到这间教室。");
        if (_onlineParticipantCount >= 1) sb.Append("\n\n还有 ").Append(_onlineParticipantCount).Append(" 名参会者在线,结束后他们将退出教室。");
        return sb.ToString();
    }

    /// <summary>选「离开一下」前:可回来时间已到/120 秒内 → 需要进一步确认。无可回来时长(本地兜底 0)不拦。</summary>
    private bool AwayReentryExpiring() => _joinDeadline > 0 && _joinDeadline - NowEpoch() <= AwayReentryWarnSeconds;

    /// <summary>二次确认卡:主持人选「离开一下」时 joinDeadline 已过/即将过 → 仍要走这步才真的离开。</summary>
    private void ShowAwayExpiryConfirm()
    {
        // Without a deadline there is nothing to warn about, so no dialog is shown.
        if (_joinDeadline <= 0) return;
        var wall = WallClock(_joinDeadline);
        // Two texts are used. If the deadline has already passed (remaining ≤ 0), the text says
        // so. If it is, say, 60 seconds ahead, the text warns that the host may not make it back
        // in time.
        var content = _joinDeadline - NowEpoch() <= 0
            ? $"这间教室的可进入时间已经到点({wall})。现在离开,原链接将无法再进入——课程仍在进行,参会者还在教室里。"
            : $"可进入时间到 {wall} 就结束,现在离开可能来不及回来,原链接将无法再进入。课程仍在进行,参会者还在教室里。";
        var dlg = CreateLeaveChoiceDialog(expiryConfirm: true);
        dlg.SetContent("离开后就回不来了", content, true,
            ("留在教室", LeaveChoiceDialogWindow.Choice.Cancel),
            ("仍然离开", LeaveChoiceDialogWindow.Choice.Away));
        ShowLeaveChoiceWindow(dlg);
    }

    /// <summary>
    /// Registers the new dialog as the current _leaveChoiceDialog and passes the dialog itself to
    /// OnLeaveChoiceMade, so the handler can tell the main choice from the expiry confirmation
    /// through IsExpiryConfirm.
    /// </summary>
    private LeaveChoiceDialogWindow CreateLeaveChoiceDialog(bool expiryConfirm)
    {
        var dlg = new LeaveChoiceDialogWindow { IsExpiryConfirm = expiryConfirm };
        dlg.ChoiceMade += choice => OnLeaveChoiceMade(dlg, choice);
        dlg.Closed += (_, _) => { if (ReferenceEquals(_leaveChoiceDialog, dlg)) _leaveChoiceDialog = null; };
        _leaveChoiceDialog = dlg;
        return dlg;
    }

    private void ShowLeaveChoiceWindow(LeaveChoiceDialogWindow dlg)
    {
        // A sharing host with an overlay gets the dialog owned by the overlay window; every other
        // case uses this window.
        Window owner = Role == Role.Host && _screenSharing && _overlayWindow != null
            ? _overlayWindow
            : this;
        try
        {
            dlg.ShowOver(owner);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("leaveChoice dialog: 弹出失败 " + ex.Message);
            if (ReferenceEquals(_leaveChoiceDialog, dlg)) _leaveChoiceDialog = null;
            dlg.Detach();
            ResumeAnnotationForDialog();          // 弹框没起来也得把标注资格还回去
        }
    }

    /// <summary>
    /// The main dialog and the expiry confirmation both route here. Away from the main dialog may
    /// open a second dialog, while Away from the confirmation goes straight to LeaveForAWhile.
    /// </summary>
    private void OnLeaveChoiceMade(LeaveChoiceDialogWindow dlg, LeaveChoiceDialogWindow.Choice choice)
    {
        var expiryConfirm = dlg.IsExpiryConfirm;
        switch (choice)
        {
            case LeaveChoiceDialogWindow.Choice.Cancel:
                NordeLixLog.D("leaveChoice: 主持人取消(" + (expiryConfirm ? "可回来时间二次确认" : "主选择框") + ")→ 留在教室");
                ResumeAnnotationForDialog();      // 标注整个挂起等弹框 — 取消后恢复
                break;
            case LeaveChoiceDialogWindow.Choice.Away:
                // Example: with _joinDeadline 90 seconds ahead, AwayReentryExpiring is true, so
                // the confirmation is shown. At 200 seconds ahead, or with no deadline, the host
                // leaves at once.
                if (!expiryConfirm && AwayReentryExpiring())
                {
                    // 双确认(可回来时间卡片):joinDeadline 已过/即将过,先弹二次确认框
                    ShowAwayExpiryConfirm();
                    break;
                }
                LeaveForAWhile();
                break;
            case LeaveChoiceDialogWindow.Choice.End:
                NordeLixLog.D("leaveChoice: 主持人点「结束课程」→ 走既有结束链路");
                BeginEndClass();
                break;
        }
    }

    /// <summary>
    /// 「离开一下」:主持人本人暂时离开、课程继续、参会者保持在线。
    /// 发一次「主持人暂时离开」信令 → ~700ms 后关窗离开(LeaveInternal → 不调 ReportClassEnded)。
    /// </summary>
    private void LeaveForAWhile()
    {
        if (_endingClass) return;
        _endingClass = true;                      // 复用重入/先后守卫:首个动作生效后不处理任何点击
        // Whether the signal was sent is only logged; the window closes after the delay either
        // way.
        var sent = _engine?.SendHostAwaySignal() ?? false;
        NordeLixLog.D($"hostAway: 已广播「主持人暂时离开」信令 sent={sent},700ms 后关窗离室(课程未结束)");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // The timer stops itself on its first tick, so it closes the window at most once, and only
        // if teardown has not already run.
        timer.Tick += (_, _) => { timer.Stop(); if (!_left) Close(); };
        timer.Start();
    }

    /// <summary>
    /// 主持人点结束课程。顺序固定(先后有要求):
    /// 1) SDK 广播课堂结束信令(先发,最快让在线参会者离场);
    /// 2) 上报服务端下课标记 —— 之后参会者无法再用原链接进入;
    /// 3) 700ms 后关窗并离室,后台等 SDK 真正退出。
    /// </summary>
    private void BeginEndClass()
    {
        if (_endingClass) return;
        _endingClass = true;
        _engine?.SendEndSignal();
        NordeLixLog.D("endClass: 已广播课堂结束信令,700ms 后关窗离室");
        // The end report runs in the background and does not delay the close timer. Closing later
        // runs LeaveInternal, which also sends the ordinary leave report, so ending the class
        // sends both reports.
        ReportClassEnded();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        timer.Tick += (_, _) => { timer.Stop(); if (!_left) Close(); };
        timer.Start();
    }

    private void OnRemoteJoinedForDanmaku(User user)
    {
        // No notice is shown after leaving, with notices turned off, while this client is sharing
        // its screen, or for users flagged Seeded. Equals on the nullable _localSharing means null
        // counts as not sharing.
        if (_left || !_danmakuOn || Equals(_localSharing, true) || user.Seeded) return;
        EnsureJoinDanmaku();
        _joinDanmaku?.PushDanmaku(JoinDanmakuName(user), "加入了课堂", false, System.Environment.TickCount64, true);
    }

    /// <summary>
    /// Picks the display name in this order: the user's own trimmed Name, then the trimmed name
    /// stored in _remoteNames, then a role label. Example: Name "  " and a stored name " abc " give
    /// "abc".
    /// </summary>
    private string JoinDanmakuName(User user)
    {
        var live = _remoteNames.TryGetValue(user.Uid, out var liveName) ? liveName.Trim() : "";
        var sdk = string.IsNullOrWhiteSpace(user.Name) ? live : user.Name.Trim();
        if (!string.IsNullOrWhiteSpace(sdk)) return sdk;
        return user.Role == Role.Host ? "主持人" : "参会者";
    }

    /// <summary>
    /// Reuses an open overlay and only repositions it. A new overlay clears the field when it
    /// closes, but only if it is still the current one.
    /// </summary>
    private void EnsureJoinDanmaku()
    {
        if (_left) return;
        if (_joinDanmaku is { IsClosed: false }) { UpdateJoinDanmakuPosition(); return; }

        var overlay = new MeetingLiveOverlayWindow();
        overlay.Closed += (_, _) => { if (ReferenceEquals(_joinDanmaku, overlay)) _joinDanmaku = null; };
        _joinDanmaku = overlay;
        UpdateJoinDanmakuPosition();
    }

    private Int32Rect? JoinDanmakuStageFrame() => ShareStageGeometry.StageFrame(this, StageRoot);

    /// <summary>
    /// The overlay is placed only once the window is loaded. When the stage has no frame, the
    /// overlay is hidden instead of being placed.
    /// </summary>
    private void UpdateJoinDanmakuPosition()
    {
        if (_left || _joinDanmaku is not { IsClosed: false } || !IsLoaded) return;
        var frame = JoinDanmakuStageFrame();
        if (!frame.HasValue) { _joinDanmaku.SetVisible(false); return; }
        _joinDanmaku.SetFloating(false);
        _joinDanmaku.SetOwnerWindow(this);
        _joinDanmaku.ShowAtPhysical(frame.Value);
        UpdateJoinDanmakuVisibility();
    }

    /// <summary>
    /// Notices show only while this client is not sharing and the window is visible and not
    /// minimized. Hiding also clears queued notices, so stale ones do not appear when the window
    /// comes back.
    /// </summary>
    private void UpdateJoinDanmakuVisibility()
    {
        if (_left || _joinDanmaku is not { IsClosed: false }) return;
        var visible = _localSharing != true && IsVisible && WindowState != WindowState.Minimized;
        _joinDanmaku.SetVisible(visible);
        if (!visible) _joinDanmaku.ClearDanmaku();
    }

    // ---------- leave / cleanup ----------

    protected void LeaveInternal()
    {
        // _left makes teardown run once, even though both OnClosed and other paths can reach it.
        if (_left) return;
        _left = true;
        // 息屏休眠守卫:课堂窗口关流程幂等执行,这里是唯一一处释放点
        if (_callAwakeHeld) { _callAwakeHeld = false; CallAwakeGuard.Release(); }
        NordeLixLog.D("classroom leave");
        CrashReporter.ClearClassroom();
        if (_heartbeatTimer is not null) { _heartbeatTimer.Stop(); _heartbeatTimer = null; }
        _elapsedTimer.Stop();
        _networkTimer.Stop();
        _networkConnected = false;
        ResetNetworkWarning();
        _networkWarningWindow?.Close();
        _networkWarningWindow = null;
        _joinDanmaku?.SetVisible(false);
        _joinDanmaku?.ClearDanmaku();
        _leaveChoiceDialog?.Close();
        // Screen sharing stops before the engine is destroyed.
        StopScreenSharing();
        // _engine is cleared first, so every later _engine?. call in this class does nothing
        // during and after teardown. The delegate is cleared so the engine has no handler left to
        // call back into this window.
        var engine = _engine;
        _engine = null;
        if (engine is not null)
        {
            engine.Delegate = null;
            // Destroy() blocks the calling (main) thread until the SDK worker stops.
            Task.Run(() =>
            {
                try
                {
                    engine.Destroy();
                }
                catch (Exception ex)
                {
                    NordeLixLog.D("engine teardown failed: " + ex.Message);
                }
            });
        }
        // The leave report runs on every teardown, whether the host stepped away, ended the class
        // or a participant left.
        ReportLeave();
    }

    /// <summary>
    /// Base close handling runs first, then engine teardown, then the floating windows are closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        LeaveInternal();
        ReleaseOverlayWindows();
    }

    /// <summary>
    /// 关闭主窗口时,显式收掉所有悬浮层窗口(防止 dialog/toolbar 等窗口残留):先 Detach,再逐个 Close。
    /// </summary>
    private void ReleaseOverlayWindows()
    {
        // Each field is copied to a local and then set to null before any window is closed. Closed
        // handlers that compare ReferenceEquals against these fields then find no match, and no
        // later code reaches a window that is being torn down.
        var overlay = _overlayWindow;
        var toolbar = _toolbarWindow;
        var videos = _shareVideosWindow;
        var bar = _shareControlBarWindow;
        var hud = _classInfoHudWindow;
        var offlineDialog = _classOfflineDialog;
        var endDialog = _classEndDialog;
        var leaveChoiceDialog = _leaveChoiceDialog;
        var chatPanel = _chatPanelWindow;
        var settingsWindow = _settingsWindow;
        var joinDanmaku = _joinDanmaku;

        _overlayWindow = null;
        _joinDanmaku = null;
        _toolbarWindow = null;
        _shareVideosWindow = null;
        _shareControlBarWindow = null;
        _classInfoHudWindow = null;
        _classOfflineDialog = null;
        _classEndDialog = null;
        _leaveChoiceDialog = null;
        _chatPanelWindow = null;
        _settingsWindow = null;

        // Toolbar, control bar and dialogs are detached before they close. Every window, including
        // these, is closed in the loop further down.
        toolbar?.Detach();
        bar?.Detach();
        offlineDialog?.Detach();
        endDialog?.Detach();
        leaveChoiceDialog?.Detach();
        if (settingsWindow is not null)
        {
            try { settingsWindow.Close(); }
            catch (Exception ex) { NordeLixLog.D("settings window close failed: " + ex.Message); }
        }
        if (chatPanel is not null)
        {
            chatPanel.Detach();
            try { chatPanel.Close(); }
            catch (Exception ex) { NordeLixLog.D("chat window close failed: " + ex.Message); }
        }

        // Each Close runs in its own try, so one window that throws does not keep the rest open.
        foreach (var w in new System.Windows.Window?[] { overlay, toolbar, videos, bar, hud, offlineDialog, endDialog, leaveChoiceDialog, joinDanmaku })
        {
            if (w is null) continue;
            try { w.Close(); }
            catch (Exception ex) { NordeLixLog.D("overlay close failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// The body is serialized on the calling thread before Task.Run. The POST is fire-and-forget
    /// with a 3-second timeout, and failure is only logged.
    /// </summary>
    private void ReportLeave()
    {
        var session = NordeLixApi.MakeSession();
        var body = JsonSerializer.Serialize(new { roomId = RoomId, uid = Uid, sessionId = _loginSessionId });
        Task.Run(async () =>
        {
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var resp = await session.PostAsync("https://vbizserver.example/api/v1/leave", content, cts.Token);
                NordeLixLog.D($"leave reported ({(int)resp.StatusCode})");
            }
            catch (Exception ex) { NordeLixLog.D("leave report failed: " + ex.Message); }
        });
    }

    /// <summary>主持人点「结束课堂」后向服务端标记下课(POST /api/v1/rooms/end),调用方式同 ReportLeave:
    /// 独立短超时会话、最多尝试 3 次、都失败则记日志并上报错误,不影响客户端继续退出。</summary>
    private void ReportClassEnded()
    {
        var session = NordeLixApi.MakeSession();
        var body = JsonSerializer.Serialize(new { roomId = RoomId, uid = Uid, sessionId = _loginSessionId });
        Task.Run(async () =>
        {
            // Worst case with every attempt timing out: three 3-second timeouts plus two 400 ms
            // pauses, about 9.8 seconds in the background. A non-success status counts as a failed
            // attempt, the same as an exception.
            const int maxAttempts = 3;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using var content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                    using var resp = await session.PostAsync("https://vbizserver.example/api/v1/rooms/end", content, cts.Token);
                    if (resp.IsSuccessStatusCode)
                    {
                        NordeLixLog.D($"endClass: 服务端下课标记已写入 ({(int)resp.StatusCode})");
                        return;
                    }
                    NordeLixLog.D($"endClass: 服务端下课标记失败 第{attempt}次 ({(int)resp.StatusCode})");
                }
                catch (Exception ex)
                {
                    NordeLixLog.D($"endClass: 服务端下课标记失败 第{attempt}次: {ex.Message}");
                }
                if (attempt < maxAttempts) await Task.Delay(400);
            }
            // 3 次都没上报成功 → 房间未锁上(参会者可能仍能用原链接进入),记日志并上报错误、不影响客户端继续退出
            NordeLixLog.D("endClass: 下课标记 3 次都没上报成功 —— 房间未锁上,参会者可能仍能用原链接进入,请到管理后台确认");
            ErrorReporter.ReportErrorText("network", "end class failed", "下课标记 3 次上报均失败(房间未锁上)", page: "classroom",
                context: new() { ["roomId"] = RoomId });
        });
    }

    /// <summary>
    /// Marks the room as joined, starts network monitoring, the elapsed timer and the heartbeat,
    /// and applies launch and debug switches. It finishes by rebuilding the member wall with force.
    /// </summary>
    public void DidJoin(INordeLixEngine engine, string roomId, uint uid, Role role)
    {
        _isJoined = true;
        // 息屏休眠守卫:进入课堂时获取(Release 只在 LeaveInternal)
        if (!_left && !_callAwakeHeld)
        {
            _callAwakeHeld = true;
            CallAwakeGuard.Acquire();
        }
        _localUid = uid;
        ResetNetworkWarning();
        _networkConnected = true;
        // didChangeQuality has already fired by the time didJoin arrives on large rooms — re-read it.
        if (engine.LocalNetworkQuality == NordeLix.NetworkQuality.Down) _networkMonitor.OnQuality(poor: true, System.Environment.TickCount64);
        _networkTimer.Start();
        StatusLabel.Text = $"已连接(uid={uid})";
        NordeLixLog.D($"didJoin roomId={roomId} uid={uid} role={RoleWire.Name(role)}");
        // _joinAtUtc is the base for ElapsedText and also serves as the marker that OnElapsedTick
        // checks before updating labels.
        _joinAtUtc = DateTime.UtcNow;
        CrashReporter.SetClassroom(RoomId, _loginSessionId, uid, RoleWire.Name(role), new DateTimeOffset(_joinAtUtc).ToUnixTimeMilliseconds());
        _elapsedTimer.Start();
        StartHeartbeat();
        ApplySwitchCameraVisibility();
        if (LaunchArgs.NoCamera)
        {
            _engine?.SetCameraEnabled(false);
            NordeLixLog.D("join: -noCamera 已关闭摄像头采集");
        }
        ApplyDebugSwitches();
        // The receiver starts only once, and only when this client is not already sharing.
        if (!_autoReceiverStarted && !_screenSharing)
        {
            StartScreenShareReceiver();
            UpdateParticipantShareButton();
            NordeLixLog.D("receiver: 参会者端进教室自动开启收流(共享出现即自动显示)");
        }
        RebuildMemberWall(force: true);
    }

    /// <summary>
    /// Example: 125 seconds since join gives "02:05". The minutes field is not capped, so 6000
    /// seconds gives "100:00".
    /// </summary>
    private string ElapsedText()
    {
        if (_joinAtUtc == default) return "00:00";
        var seconds = (int)(DateTime.UtcNow - _joinAtUtc).TotalSeconds;   // 左上角:课程已上课多久
        return $"{seconds / 60:00}:{seconds % 60:00}";
    }

    private void OnElapsedTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // The first tick has no previous time and counts as a gap of 0. Later gaps over 5 seconds
        // are logged as a stall.
        var gap = _lastElapsedTickUtc == default ? 0 : (now - _lastElapsedTickUtc).TotalSeconds;
        if (gap > 5) NordeLixLog.D($"elapsed: tick 间隔 {gap:F1}s(计时器被饿死/UI 线程阻塞)");
        _lastElapsedTickUtc = now;
        if (_joinAtUtc == default) return;
        var text = ElapsedText();
        TimerLabel.Text = text;
        _classInfoHudWindow?.SetDurationText(text);
        UpdateClassCountdownUi();
        RebuildMemberWall(force: false);
    }

    /// <summary>在线参会者数来源 = _remoteUids.Count,回 UI 线程调。
    /// 主持人端 0 人 = 空状态 → 警示色 + 呼吸动效。</summary>
    private void UpdateOnlineParticipantsUi()
    {
        // The stored count also feeds LeaveChoiceBody. Only the host's label and warning state are
        // updated, while the HUD gets the count for every role.
        _onlineParticipantCount = _remoteUids.Count;
        if (Role == Role.Host)
        {
            OnlineParticipantsCount.Text = _onlineParticipantCount.ToString();
            SetOnlineParticipantsWarn(_onlineParticipantCount == 0);
        }
        _classInfoHudWindow?.SetParticipantCount(_onlineParticipantCount);
    }

    /// <summary>主持人端「当前参会者」格:
    /// 参会人数 = 0 → 警示色(WarnInk) + 呼吸动效;
    /// 参会人数 ≥ 1 → 恢复原本颜色(OnlineParticipantsNormalBrush),停止呼吸。</summary>
    private void SetOnlineParticipantsWarn(bool warn)
    {
        // The normal brush is restored when warn is false, even if no animation is running.
        var brush = warn
            ? (Brush)Application.Current.FindResource("WarnInk")
            : OnlineParticipantsNormalBrush;
        OnlineParticipantsLabel.Foreground = brush;
        OnlineParticipantsCount.Foreground = brush;
        if (warn)
        {
            // _onlineParticipantsBreathing prevents restarting the animation on every update. The
            // animation fades opacity from 1.0 to 0.35 over 900 ms and back, so one full cycle
            // takes 1.8 s.
            if (_onlineParticipantsBreathing) return;
            _onlineParticipantsBreathing = true;
            var animation = new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.35, TimeSpan.FromMilliseconds(900))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            };
            OnlineParticipantsCell.BeginAnimation(OpacityProperty, animation);
        }
        else
        {
            if (!_onlineParticipantsBreathing) return;
            _onlineParticipantsBreathing = false;
            // Passing null removes the animation. Opacity is then set to 1.0 explicitly, so the
            // cell does not stay at a partly faded value.
            OnlineParticipantsCell.BeginAnimation(OpacityProperty, null);
            OnlineParticipantsCell.Opacity = 1.0;
        }
    }

    /// <summary>参会者重新进入 → 收掉「参会者已全部离线」弹框。
    /// 只动自己 _classOfflineDialog,不碰关窗流程(LeaveChoiceDialogWindow)。</summary>
    private void DismissOfflineDialogOnRejoin()
    {
        // Only a dialog that is showing is closed. Its Closed handler clears _classOfflineDialog,
        // and the annotation suspended when it opened is resumed.
        if (_classOfflineDialog is not { IsVisible: true } dlg) return;
        NordeLixLog.D($"participants: 参会者重新进入 → 收掉「参会者已全部离线」提醒 (online={_remoteUids.Count})");
        dlg.Close();
        // 关窗后恢复弹框期间挂起的标注
        ResumeAnnotationForDialog();
    }

    /// <summary>
    /// 主持人端「参会者已全部离线」提醒卡片;两个按钮「结束课堂」「继续等待」。
    /// 不自动结束课堂 — 纯提醒,只给两个显式选择。
    /// · 点「结束课堂」→ 走既有 BeginEndClass 主动下课链路
    /// · 点「继续等待」→ 只关卡、留在教室、不结束、不离室,恢复挂起中的标注
    /// 弹框还在显示时不重弹(flag=_classOfflineDialog)。
    /// </summary>
    private void PromptAllParticipantsOffline()
    {
        // Shown only to a joined host still in the room and not already ending the class, and
        // never while another such dialog is visible.
        if (Role != Role.Host) return;
        if (!_isJoined || _left) return;
        if (_endingClass) return;
        if (_classOfflineDialog is { IsVisible: true }) return;
        SuspendAnnotationForDialog();          // 弹框期间挂起标注,关窗后恢复
        // The owner is decided before the dialog is built. A sharing host with an overlay gets the
        // dialog owned by the overlay, as in ShowLeaveChoiceWindow.
        var sharing = _screenSharing && _overlayWindow != null;

        var dlg = new ClassOfflineDialogWindow();
        dlg.EndClassRequested += () =>
        {
            NordeLixLog.D("offline dialog: 主持人点「结束课堂」");
            BeginEndClass();
        };
        dlg.Dismissed += () =>
        {
            NordeLixLog.D("offline dialog: 主持人点「继续等待」(只关窗,不结束不离室)");
            ResumeAnnotationForDialog();       // 标注整个挂起等弹框 — 继续等待后恢复
        };
        dlg.Closed += (_, _) => { if (ReferenceEquals(_classOfflineDialog, dlg)) _classOfflineDialog = null; };
        _classOfflineDialog = dlg;
        var owner = sharing ? (Window)_overlayWindow! : this;
        try
        {
            dlg.ShowOver(owner);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("offline dialog: 弹出失败 " + ex.Message);
            // On a failed show, the field is cleared and the dialog detached so the next prompt
            // can open, and annotation is resumed.
            _classOfflineDialog = null;
            dlg.Detach();
            ResumeAnnotationForDialog();
        }
    }

    /// <summary>
    /// 倒计时文案(纯函数):
    /// remaining ≤ 0 → 「已到下课时间」;> 600 秒 → 不显示(null);1–600 秒 → 「剩余 MM:SS」。
    /// 调用方负责"无下课时间"场景(joinDeadline ≤ 0)下本方法不会被调用。
    /// 窗口 600 秒 < 1 小时,不需要 hh:mm。
    /// </summary>
    public static string? ClassCountdownText(long remaining)
    {
        // Examples: 0 or a negative value gives the class-over text; 75 gives "剩余 01:15"; 600
        // gives "剩余 10:00"; 601 returns null.
        if (remaining <= 0) return "已到下课时间";
        if (remaining > 600) return null;
        return $"剩余 {remaining / 60:00}:{remaining % 60:00}";
    }

    /// <summary>
    /// epoch 秒 → 本机时区 HH:mm(墙钟)。仅 UI 展示用。
    /// </summary>
    public static string WallClock(long ts) =>
        DateTimeOffset.FromUnixTimeSeconds(ts).ToLocalTime().ToString("HH:mm");

    /// <summary>
    /// Current Unix time in seconds, on the same scale as _joinDeadline, so deadline minus NowEpoch
    /// gives the seconds left.
    /// </summary>
    private static long NowEpoch() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
