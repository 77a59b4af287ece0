/*
 * Handles the engine, screen-share and annotation callbacks for the classroom window. Each
 * callback becomes status text, changes to the window's shared fields, and calls into the layout
 * and sync helpers. Connection and quality callbacks start and stop _networkTimer and feed
 * _networkMonitor. The monitor's show/hide answer drives one reused warning window. Remote share
 * start and end toggle _remoteSharing and reset local zoom and pan, which the wheel and pointer
 * handlers then change only through ApplyRemoteShareZoom. Checks against _shareSessionId keep this
 * client's own share from being treated as a remote one, and a class end on a student closes the
 * window before asking for a rating.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using NordeLix;
using BrivoDor.Meeting;

namespace BrivoDor
{
    public partial class ClassroomWindow : Window, NordeLix.INordeLixEngineDelegate, NordeLix.IScreenShareDelegate, NordeLix.IScreenAnnotationDelegate
    {
        /// <summary>
        /// Reports the error to ErrorReporter only while the window has not been left. A
        /// LocalCamera error then flips the local camera to off, and the status wording depends on
        /// whether joining has finished.
        /// </summary>
        public void DidError(INordeLixEngine engine, NordeLixError error)
        {
            NordeLixLog.D($"engine error {error.Code}: {error.Reason}");
            if (!_left)
            {
                ErrorReporter.ReportErrorText(
                    category: "media",
                    exceptionType: "engine error",
                    message: $"错误 {error.Code}: {error.Reason}",
                    page: "classroom",
                    context: new Dictionary<string, string> { { "code", error.Code.ToString() }, { "source", error.Source.ToString() }, { "roomId", RoomId } });
            }
            // 摄像头已被占用(录屏软件等独占)时,广播为关闭状态,告知其他人不要等视频,显示头像。
            if (error.Source == NordeLixErrorSource.Camera && !_localCameraOff)
            {
                // The !_localCameraOff guard means repeated camera errors change state and force a
                // member-wall rebuild only once, until the camera is marked on again.
                _localCameraOff = true;
                CameraButton.Content = "打开摄像头";
                UpdateCameraOffOverlays();
                SyncMembersPanel(null);
                SyncShareControlBar();
                RebuildMemberWall(force: true);
            }
            // Before join the error reads as a failed entry into the classroom; after join it
            // reads as a plain error line.
            if (!_isJoined)
            {
                StatusLabel.Text = $"进教室失败: {error.Reason}(错误 {error.Code})";
            }
            else
            {
                StatusLabel.Text = $"错误 {error.Code}: {error.Reason}";
            }
        }

        public void ConnectionChanged(INordeLixEngine engine, ConnectionState state, ConnectionChangedReason reason)
        {
            StatusLabel.Text = $"连接状态: {StateText(state)} (reason={reason})";
            // The quality timer runs only while Connected. Any other state stops it and clears the
            // warning, so a stale poor-network prompt is not left up while the link is down.
            _networkConnected = state == ConnectionState.Connected;
            if (_networkConnected)
            {
                _networkTimer.Start();
            }
            else
            {
                _networkTimer.Stop();
                ResetNetworkWarning();
            }
            // 课堂连接断开时,若本端正在共享(或持有共享会话),停止本端共享,重连后可重新发起。
            if (state == ConnectionState.Disconnected && !_left)
            {
                // A non-empty _shareSessionId counts as a live local share even when _localSharing
                // is false, so a share that holds a session but has not fully started is torn down
                // too.
                bool localShareDead = (_localSharing || !string.IsNullOrEmpty(_shareSessionId));
                if (localShareDead)
                {
                    NordeLixLog.D($"share: 连接断开(reason={reason}),停止本端共享");
                    // _autoReceiveWanted is already false by the time StopScreenSharing runs.
                    _autoReceiveWanted = false;
                    StopScreenSharing();
                    StatusLabel.Text = "课堂连接已断开,共享已停止;重连后可重新共享";
                }
            }

            // Failed with JoinFailed goes to OnKicked with the "rtc-sameUid" tag, queued through
            // the dispatcher. The early return means this case is not also reported as a join
            // failure below.
            if (state == ConnectionState.Failed && reason == ConnectionChangedReason.JoinFailed)
            {
                Dispatcher.BeginInvoke((Action)(() => OnKicked("rtc-sameUid")));
                return;
            }
            // Only two cases are reported: a NetworkLoss disconnect as a network error, and any
            // other Failed state as a join error. JoinFailed has already returned above.
            if (!_left && state == ConnectionState.Disconnected && reason == ConnectionChangedReason.NetworkLost)
            {
                ErrorReporter.ReportErrorText(
                    category: "network",
                    exceptionType: "connection lost",
                    message: "课堂连接断开(网络丢失)",
                    page: "classroom",
                    context: new Dictionary<string, string> { { "roomId", RoomId } });
            }
            else if (!_left && state == ConnectionState.Failed)
            {
                ErrorReporter.ReportErrorText(
                    category: "join",
                    exceptionType: "join failed",
                    message: $"课堂连接失败(reason={reason})",
                    page: "classroom",
                    context: new Dictionary<string, string> { { "roomId", RoomId } });
            }
        }

        public void Reconnecting(INordeLixEngine engine, string roomId, uint uid, int elapsed)
        {
            // Reconnecting is treated like a disconnect for the warning: the timer stops and both
            // the monitor and the warning window are reset, so evaluation restarts cleanly after
            // rejoin.
            _networkConnected = false;
            _networkTimer.Stop();
            ResetNetworkWarning();
        }

        public void Rejoined(INordeLixEngine engine, string roomId, uint uid, int elapsed)
        {
            _networkConnected = true;
            _networkTimer.Start();
            // If the engine already reports Bad, the monitor is seeded with a bad sample at the
            // current tick. Its return value is not applied here; the next timer tick or quality
            // callback decides whether the warning shows.
            if (engine.LocalNetworkQuality == NordeLix.NetworkQuality.Bad)
            {
                _networkMonitor.OnQuality(
                    true,
                    Environment.TickCount64);
            }
            // _callAwakeHeld keeps repeated rejoins from calling Acquire again while the flag is
            // set.
            if (!_left && !_callAwakeHeld)
            {
                _callAwakeHeld = true;
                CallAwakeGuard.Acquire();
            }
            // 重连恢复后,若当前没有发送共享(且不在手动享看暂停态),补一次自动接收以恢复享看
            if (!_left && !_localSharing && !_autoReceiverStarted && !_participantSharePaused)
            {
                StartScreenShareReceiver();
            }
            StatusLabel.Text = $"已重连(uid={uid})";
        }

        public void RemoteVideoStateChanged(INordeLixEngine engine, uint uid, RemoteVideoState state, RemoteVideoStateReason reason)
        {
            // CameraUnavailable(对端摄像头被占用/采集异常)≈ 对端关摄像头:
            // 按关画面处理,避免把对端卡在永久转圈(远端视频组件看到关后切头像盖页)。
            if (state == RemoteVideoState.Decoding)
            {
                StatusLabel.Text = $"远端 uid={uid} 画面已播放";
                _remoteCameraOff = false;
                _remoteCameraOn[uid] = true;
            }
            else if ((state == RemoteVideoState.Stopped || state == RemoteVideoState.Failed)
                     && (!_interactiveVideoOff || reason != RemoteVideoStateReason.NetworkCongestion))
            {
                _remoteCameraOff = true;
                _remoteCameraOn[uid] = false;
                StatusLabel.Text = $"远端 uid={uid} 已关闭摄像头";
            }
            else if (state == RemoteVideoState.Frozen)
            {
                // A Frozen stream is still counted as camera on.
                _remoteCameraOn[uid] = true;
            }
            // The refresh runs for every state, including ones no branch handled, and the wall
            // rebuild is not forced.
            UpdateCameraOffOverlays();
            SyncMembersPanel(null);
            RebuildMemberWall(force: false);
        }

        public void NetworkQuality(INordeLixEngine engine, uint uid, NetworkQuality tx, NetworkQuality rx)
        {
            // Drops reports before join, after leaving or while disconnected. Reports for any uid
            // other than the local participant are also dropped; IsLocalParticipant decides this
            // from both _localUid and Uid.
            if (!_isJoined || _left || !_networkConnected)
            {
                return;
            }
            if (!LocalNetworkQualityMonitor.IsLocalParticipant(uid, _localUid, Uid))
            {
                return;
            }
            // Only the send direction counts: a tx of Bad is a bad sample, and rx is ignored. The
            // monitor answers whether the warning should be visible now, using the TickCount64
            // millisecond clock.
            bool localBad = tx == NordeLix.NetworkQuality.Bad;
            bool show = _networkMonitor.OnQuality(localBad, Environment.TickCount64);
            ApplyNetworkWarningUi(show);
        }

        /// <summary>
        /// Lets the monitor re-evaluate the warning between quality callbacks, with the same guards
        /// as NetworkQuality.
        /// </summary>
        private void OnNetworkQualityTick(object sender, EventArgs e)
        {
            if (!_isJoined || _left || !_networkConnected)
            {
                return;
            }
            ApplyNetworkWarningUi(_networkMonitor.Tick(Environment.TickCount64));
        }

        private void ApplyNetworkWarningUi(bool visible)
        {
            // Showing creates the window on first use, repositions it, and calls Show only if it
            // is hidden. Hiding goes through HideOverlay, so the instance is kept. The log line is
            // written on every call, repeated shows included.
            if (visible)
            {
                EnsureNetworkWarningWindow();
                var warningWindow = _networkWarningWindow;
                if (warningWindow != null)
                {
                    PositionNetworkWarningWindow();
                    if (!warningWindow.IsVisible)
                    {
                        warningWindow.Show();
                    }
                }
            }
            else
            {
                // 收起走 HideOverlay,复用同一个提示窗实例。
                _networkWarningWindow?.HideOverlay();
            }

            NordeLixLog.D("network: 本端网络不佳提示" + (visible ? "显示" : "收起"));
        }

        private void EnsureNetworkWarningWindow()
        {
            // The window is created once and kept. The ContentWidthChanged subscription re-centres
            // it when its content width changes. ReMeasure runs after the field is set, so a
            // handler raised during it finds the instance.
            if (_networkWarningWindow != null)
            {
                return;
            }
            var warningWindow = new NetworkWarningWindow();
            warningWindow.ContentWidthChanged += PositionNetworkWarningWindow;
            _networkWarningWindow = warningWindow;
            warningWindow.ReMeasure();
        }

        private void PositionNetworkWarningWindow()
        {
            var warningWindow = _networkWarningWindow;
            if (warningWindow == null)
            {
                return;
            }
            // A warning window without a size yet is left where it is; centring would use a zero
            // or negative width.
            if (warningWindow.Width <= 0 || warningWindow.Height <= 0)
            {
                return;
            }

            var classInfoHud = _classInfoHudWindow;
            if (classInfoHud != null && classInfoHud.IsVisible && classInfoHud.Width > 0)
            {
                double left = classInfoHud.Left + (classInfoHud.Width - warningWindow.Width) / 2.0;
                double top = classInfoHud.Top + classInfoHud.Height + 8.0;
                warningWindow.PositionDip(left, top);
                return;
            }

            if (IsVisible && WindowState != WindowState.Minimized)
            {
                double left = Left + (ActualWidth - warningWindow.Width) / 2.0;
                double top = Top + 64.0 + 8.0;
                warningWindow.PositionDip(left, top);
                return;
            }

            var work = SystemParameters.WorkArea;
            warningWindow.PositionDip(
                work.Left + (work.Width - warningWindow.Width) / 2.0,
                work.Top + 12.0);
        }

        private void ResetNetworkWarning()
        {
            // The monitor's state is cleared before hiding, so the next bad sample starts a fresh
            // evaluation.
            _networkMonitor.Reset();
            ApplyNetworkWarningUi(false);
        }

        /// <summary>
        /// Local audio and video state changes need no action here; these members only fill the
        /// delegate interface.
        /// </summary>
        public void LocalAudioStateChanged(INordeLixEngine engine, LocalAudioState state, int reason)
        {
        }

        public void LocalVideoStateChanged(INordeLixEngine engine, LocalVideoState state, int reason)
        {
        }


        public void ChatMessage(INordeLixEngine engine, Message message)
        {
            NordeLixLog.D($"chat: recv from={message.FromUid} name={message.SenderName ?? ""} text={message.Text}");
            // Messages from the engine are always shown as not-self. A null SenderName is logged
            // as empty.
            AppendChat(ChatDisplayName(message.SenderRole, message.SenderName, message.FromUid), message.Text, mine: false);

            // 收起聊天框时收到新消息,浮动"聊天"角标显示未读红点
            if (!_chatPanelVisible)
            {
                SetChatUnread(true);
            }
        }

        public void HandSignal(INordeLixEngine engine, uint uid, NordeLix.HandSignal signal)
        {
            NordeLixLog.D($"hand: recv from={uid} signal={signal}");
            // The host mirrors any signal into the single _remoteHandRaised flag: Raise sets it
            // and anything else clears it, with no record of which uid sent it. A student reacts
            // only to KillHand, which clears its own raised hand.
            if (Role == Role.Host)
            {
                // 学生 raise / lower ⇒ 更新举手提示
                _remoteHandRaised = (signal == NordeLix.HandSignal.Raise);
                UpdateHandUi();
                if (_remoteHandRaised) StatusLabel.Text = "参会者举手了";
            }
            else
            {
                if (signal == NordeLix.HandSignal.Dismiss)
                {
                    _handRaised = false;
                    UpdateHandUi();
                    StatusLabel.Text = "主持人已消除举手,请开始回答";
                }
            }
        }

        public void ClassEnded(INordeLixEngine engine, uint uid)
        {
            // 全员收到:主持人下课时发的结束信号。参会者据此自动离开教室(关课堂窗口)。
            NordeLixLog.D($"classEnded: recv from={uid}");
            // Only a student that has not left acts on it. The close runs on the dispatcher
            // thread: directly when already there, queued otherwise.
            if (Role != Role.Participant || _left)
            {
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                EndClassOnUiThread();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)(() => EndClassOnUiThread()));
            }
        }

        public void HostAway(INordeLixEngine engine, uint uid)
        {
            // 主持人暂时离开(如接电话):**课程不结束**,参会者留在教室等待,不自动退房、不弹评价页。
            if (Role != Role.Participant || _left)
            {
                NordeLixLog.D($"hostAway: recv from={uid} 但忽略(role={Role} left={_left})");
                return;
            }
            // The status text and the toast are both shown on the UI thread. Nothing is closed and
            // no rating is asked for.
            NordeLixLog.D($"hostAway: recv from={uid} → 主持人暂时离开,停留教室等待(课程未结束)");

            void Show()
            {
                StatusLabel.Text = "主持人暂时离开,课堂继续,请留在教室等待";
                HostAwayToastWindow.ShowOver(this, "主持人暂时离开,课堂继续,请留在教室等待");
            }
            if (Dispatcher.CheckAccess())
            {
                Show();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)Show);
            }
        }

        // 结束课堂:收到下课通知的参会者关课堂窗口,随后弹出下课评价页。
        private void EndClassOnUiThread()
        {
            // Re-checked here because a queued call may run after the window was already left.
            if (_left)
            {
                return;
            }
            // Close runs before the prompt. The rating dialog is not owned by this window, and
            // PromptRating's own gates still apply after closing.
            Close();
            PromptRating();
        }

        // 下课评价页:仅参会者(学生)逐节评一次(角色=Student);
        // 主持人端不弹。用户主动提交 / 关闭即视为本节已评,不再重复弹。
        private void PromptRating()
        {
            void Show()
            {
                // _ratingPromptShown is set before the dialog opens, so the prompt appears at most
                // once even if Show is queued twice or the dialog throws.
                if (_ratingPromptShown)
                {
                    return;
                }
                _ratingPromptShown = true;
                try
                {
                    // The main window becomes owner only when it is loaded and is not this window,
                    // since this window may already be closed.
                    var owner = Application.Current?.MainWindow;
                    // role is passed as 0, the web base and room display id as empty strings, and
                    // the new computer name as null. classEndedAt is the current time in Unix
                    // seconds.
                    var rating = new RatingWindow(
                        roomId: RoomId,
                        participantId: _participantId,
                        uid: Uid,
                        hostName: _hostName,
                        skuName: RoomName,
                        lessonId: _lessonId,
                        startTime: _classStartAt,
                        endTime: _classEndScheduledAt,
                        endedAt: DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        sessionId: _loginSessionId);
                    if (owner != null && owner != this && owner.IsLoaded)
                    {
                        rating.Owner = owner;
                    }
                    // ShowDialog blocks until the dialog closes. UserDecided separates a submit or
                    // close by the user from any other close, and that difference is only logged.
                    rating.ShowDialog();
                    NordeLixLog.D(rating.UserDecided
                        ? "rating window closed (用户已选择:提交或关闭)"
                        : "rating window closed WITHOUT decision: 评价未提交(窗被外部关掉/异常中断)");
                }
                catch (Exception exc)
                {
                    // Any failure building or showing the dialog is logged and swallowed, so it
                    // cannot break the class-end path.
                    NordeLixLog.D("rating window failed: " + exc.Message);
                }
            }

            // Gates in order: students only; then a course context, meaning _ratingCanRate or a
            // non-empty _participantId; then _capabilities.Rating, a short code or _ratingCanRate.
            // Example: _ratingCanRate false, _participantId "p1", Rating false and _shortCode
            // empty pass the context gate but are stopped by the capability check.
            if (Role != Role.Participant)
            {
                return;
            }
            if (!_ratingCanRate && _participantId.Length == 0)
            {
                // 无课程上下文:不评价。
                return;
            }
            if (!_capabilities.Rating && _shortCode.Length == 0 && !_ratingCanRate)
            {
                // 本会议可评价(_ratingCanRate)时放行。
                return;
            }

            if (Dispatcher.CheckAccess())
            {
                Show();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)Show);
            }
        }
        public void DidConnect(IScreenShare screenShare, string roomId)
        {
            // Only the status text changes when the share relay connects.
            StatusLabel.Text = "屏幕共享: 已连接转发服务";
        }

        public void DidError(IScreenShare screenShare, NordeLixError error)
        {
            // Logs with the current local-share state and reports unless the window has been left.
            // A live local share, or a held session id, is then stopped by the same rule
            // ConnectionChanged applies on disconnect.
            NordeLixLog.D($"screenshare error {error.Code}: {error.Reason} " +
                $"localSharing={_localSharing} session={_shareSessionId ?? "nil"}");
            if (!_left)
            {
                ErrorReporter.ReportErrorText(
                    category: "share",
                    exceptionType: "screenshare error",
                    message: $"共享错误 {error.Code}: {error.Reason}",
                    page: "classroom",
                    context: new Dictionary<string, string> { { "code", error.Code.ToString() }, { "localSharing", _localSharing ? "1" : "0" }, { "roomId", RoomId } });
            }
            // 共享出错时,若本端正在共享(或持有共享会话),停止本端共享。
            if (_localSharing || !string.IsNullOrEmpty(_shareSessionId))
            {
                _autoReceiveWanted = false;
                StopScreenSharing();
            }
            StatusLabel.Text = $"屏幕共享错误 {error.Code}: {error.Reason}";
        }

        public void DidStart(IScreenShare screenShare)
        {
            StatusLabel.Text = "屏幕共享: 已开始";
            if (Role == Role.Host)
            {
                // 主持人/发送方:共享已开始,显示标注 overlay 与工具栏(标注暂不启用)。
                SetOverlayVisible(true);
                // Annotating starts off when the overlay interaction is recomputed, so the shown
                // overlay is not yet drawing.
                _annotating = false;
                PositionToolbarWindow();
                AnnotationButton.Content = "标注";
                UpdateOverlayInteraction();
                NordeLixLog.D("overlay: didStart 触发,覆盖层已显示(标注未启用)");
            }
            else
            {
                // 参会者共享成功开始后尝试认领主持人。
                _ = TryClaimHostAfterShareStartAsync();
            }
        }

        /// <summary>
        /// 参会者共享开始后向服务端认领主持人,成功则切换为主持人视图。
        /// </summary>
        private async Task TryClaimHostAfterShareStartAsync()
        {
            // Skips when already host, after leaving, or when the conference number, login session
            // or a non-blank token is missing. These values are read before the await.
            if (Role == Role.Host || _left) return;
            string no = _conferenceNo;
            string session = _loginSessionId;
            string token = MeetingAccountStore.Token;
            if (no.Length == 0 || session.Length == 0 || string.IsNullOrWhiteSpace(token))
            {
                return;
            }
            try
            {
                bool ok = await MeetingApi.ClaimHostAsync(no, session, token);
                // Role and _left are checked again after the await, since either may have changed
                // while the request ran. A false result is neither logged nor reported.
                if (!ok || _left || Role == Role.Host) return;
                ApplyHostPromotion();
            }
            catch (Exception e)
            {
                // A failed claim keeps the student role and is logged and reported.
                NordeLixLog.D("claimHost failed: no=" + no + " " + e.Message);
                ErrorReporter.ReportError(
                    category: "other",
                    message: "课堂主持人认领失败",
                    ex: e,
                    page: "classroom",
                    context: new Dictionary<string, string> { { "roomId", RoomId } });
            }
        }

        private void ApplyHostPromotion()
        {
            // Returns at once if already host. Participant fullscreen is exited while Role still
            // holds the student value.
            if (Role == Role.Host) return;
            if (_participantShareFullscreen) ExitParticipantShareFullscreen();
            Role = Role.Host;
            NordeLixLog.D("classroom: 已升为主持人(首共享 claim-host 成功)");
            ClassPillLabel.Text = "上课中";
            OnlineParticipantsCell.Visibility = Visibility.Visible;
            UpdateOnlineParticipantsUi();
            ApplyRoleChrome();
            // A raised hand is cleared locally and Lower is sent. If _engine is null, only the
            // local flag changes.
            if (_handRaised)
            {
                _handRaised = false;
                _engine?.SendHandSignal(NordeLix.HandSignal.Lower);
            }
            UpdateHandUi();
            AnnotationButton.IsEnabled = true;
            AnnotationButton.ToolTip = null;
            UpdateAvatarPlaceholders();
            SyncMembersPanel(null);
            UpdateParticipantShareLayout();
            UpdateParticipantShareVideoUi();
            RebuildMemberWall(force: true);
            StatusLabel.Text = "你已成为本节课主持人";
        }

        public void DidStop(IScreenShare screenShare)
        {
            // Only the status text changes; no share flags are reset here.
            StatusLabel.Text = "屏幕共享: 已停止";
        }

        public void DidReceiveShareAudio(IScreenShare screenShare, byte[] pcm, int sampleRate, int channels)
        {
            // The player is created lazily at the first packet's sample rate. Later packets reuse
            // it even if their rate differs, and channels is not used.
            if (NoShareAudioPlayback) return;
            var player = _shareAudioPlayer;
            if (player == null)
            {
                // If Start fails the field stays null, so each later packet tries to create a
                // player again.
                var started = new ShareAudioPlayer(sampleRate);
                if (!started.Start()) return; // 音频设备异常时静默降级:不放声,不影响画面
                _shareAudioPlayer = started;
                player = started;
            }
            player.Enqueue(pcm);
        }

        public void DidUpdateCaptureHealth(IScreenShare screenShare, bool healthy, string reason)
        {
            NordeLixLog.D($"screenshare capture health healthy={healthy} reason={reason}");
            // Only the host that is sharing sees capture health in the status line; in every other
            // case it is just logged.
            if (Role != Role.Host || !_screenSharing) return;
            StatusLabel.Text = healthy ? $"屏幕共享: {reason}" : $"⚠ 屏幕共享异常: {reason}";
        }

        public void DidUpdateReceiveHealth(IScreenShare screenShare, bool healthy, string reason)
        {
            NordeLixLog.D($"screenshare receive health healthy={healthy} reason={reason}");
            // Applied only while RemoteShareUiActive. A healthy report clears _shareReceiveProblem
            // and an unhealthy one stores its reason before the problem UI refreshes.
            if (!RemoteShareUiActive) return;
            _shareReceiveProblem = healthy ? null : reason;
            ApplyParticipantShareProblemUi();
            StatusLabel.Text = healthy ? $"屏幕共享: {reason}" : $"⚠ 屏幕共享异常: {reason}";
        }

        public void DidDisconnect(IScreenShare screenShare, NordeLixError reason)
        {
            // 转发连接断开,由 SDK 自动重连;这里仅更新提示。
            StatusLabel.Text = "屏幕共享: 连接已断开,自动重连中…";
            // reason may be null; the log then shows an empty reason.
            NordeLixLog.D($"screenshare disconnected: {reason?.Reason}");
        }

        public void DidResize(IScreenShare screenShare, int width, int height)
        {
            // Only students pass the source size on here; on the host the annotation size comes
            // from DidTrackWindowFrame.
            StatusLabel.Text = $"屏幕共享: 画面已调整为 {width}×{height}";
            // 参会者端把共享源尺寸同步给标注服务
            if (Role == Role.Participant)
            {
                _annotationService?.OnVideoSizeChanged(width, height);
            }
        }

        // 共享的是单个窗口时,SDK 推来该窗口尺寸/位置:否则覆盖层会一直停在开始共享瞬间的几何。
        public void DidTrackWindowFrame(IScreenShare screenShare, Int32Rect? frame)
        {
            // 只有主持人发起共享时才有覆盖层
            if (Role != Role.Host || !_screenSharing) return;
            if (frame == null)
            {
                // 共享的窗口不见了:标记缺失并刷新覆盖层展示
                _sharedWindowMissing = true;
                // Re-applies the current overlay visibility so the overlay reflects the missing
                // window.
                if (_overlayVisible) SetOverlayVisible(_overlayVisible);
                return;
            }
            // Frames under 16 pixels on a side, or at or below −30000 on either axis, are logged
            // and dropped. Neither _sharedWindowMissing nor _lastShareFrame changes.
            if (frame.Value.Width < 16 || frame.Value.Height < 16 || frame.Value.X <= -30000 || frame.Value.Y <= -30000)
            {
                NordeLixLog.D($"overlay: 忽略异常窗口几何 {frame.Value}");
                return;
            }
            // wasMissing is captured before clearing. Once all followers are repositioned, the
            // current visibility is applied again for a window that has come back.
            bool wasMissing = _sharedWindowMissing;
            _sharedWindowMissing = false;
            _lastShareFrame = frame;
            // The overlay gets physical-pixel geometry. The video strip, control bar, toolbar and
            // HUD then follow, and the annotation service takes the frame size as its video size.
            _overlayWindow?.PositionPhysical(frame.Value.X, frame.Value.Y, frame.Value.Width, frame.Value.Height);
            // 共享视频条跟随共享窗口
            _shareVideosWindow?.PositionAt(frame.Value);
            PositionShareControlBar();
            PositionToolbarWindow();  // 工具栏跟随窗口
            PositionClassInfoHud();
            _annotationService?.OnVideoSizeChanged(frame.Value.Width, frame.Value.Height);
            NordeLixLog.D($"overlay: 跟随窗口 frame={frame}");
            if (wasMissing) SetOverlayVisible(_overlayVisible);  // 窗口回来了,恢复展示
        }

        // MARK: - 远端共享本地缩放/平移(本地态不回传)

        private AnnotationTool RemoteShareTool() => _toolbarWindow?.CurrentTool ?? AnnotationTool.Pointer;

        /// <summary>标注工具激活(非 none)时,滚轮缩放与按住平移让给标注,不吞事件。</summary>
        private bool RemoteShareInputBlocked() => _annotating && RemoteShareTool() != AnnotationTool.Pointer;

        private void OnRemoteShareWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel zooms about the cursor by a factor of 1.25 per notch. One notch up from
            // 1.0 asks for 1.25, and one notch down asks for 0.8, before clamping. Without Ctrl
            // the wheel pans only when zoomed past 1x; at 1x the event stays unhandled so other
            // handlers get it.
            if (!_remoteSharing || _remoteScreenView is not { } v) return;
            if (v.ActualWidth <= 0 || v.ActualHeight <= 0) return;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (RemoteShareInputBlocked() && !ctrl) return;  // 工具激活时 Ctrl 仍可放大看;纯滚轮归标注
            var p = e.GetPosition(v);
            double stepDelta = e.Delta / 120.0;  // 标准一格(Windows Delta=120/格)→ 一格增减 25%
            if (ctrl)
            {
                var z = ShareZoomLogic.ZoomAt(_remoteShareZoom, _remoteSharePanX, _remoteSharePanY,
                    p.X, p.Y, v.ActualWidth, v.ActualHeight, Math.Pow(1.25, stepDelta));
                ApplyRemoteShareZoom(z.Zoom, z.PanX, z.PanY);
                e.Handled = true;
            }
            else if (_remoteShareZoom > 1.001)
            {
                if (RemoteShareInputBlocked()) return;  // 工具激活时纯滚轮归标注
                // Shift → 横移;否则(未按 Ctrl)纵向平移
                double deltaPx = 80.0 * stepDelta;
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                if (shift)
                {
                    ApplyRemoteShareZoom(_remoteShareZoom, _remoteSharePanX - deltaPx, _remoteSharePanY);
                }
                else
                {
                    ApplyRemoteShareZoom(_remoteShareZoom, _remoteSharePanX, _remoteSharePanY + deltaPx);
                }
                e.Handled = true;
            }
        }

        private void OnRemoteSharePointerDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles between 1x and a 2x zoom about the click point. A single
            // press starts a drag only when zoomed, recording the start point and pan. It captures
            // the mouse so moves outside the view still arrive. 1.001 is the tolerance used
            // throughout for "zoomed in".
            if (!_remoteSharing || _remoteScreenView is not { } v) return;
            if (RemoteShareInputBlocked()) return;  // 标注工具激活时不抢指针:双击缩放/拖拽平移让给标注
            if (e.ClickCount >= 2)
            {
                if (_remoteShareZoom > 1.001)
                {
                    ResetRemoteShareZoom();
                }
                else
                {
                    var p = e.GetPosition(v);
                    var z = ShareZoomLogic.ZoomAt(_remoteShareZoom, _remoteSharePanX, _remoteSharePanY,
                        p.X, p.Y, v.ActualWidth, v.ActualHeight, 2.0);
                    ApplyRemoteShareZoom(z.Zoom, z.PanX, z.PanY);
                }
                e.Handled = true;
                return;
            }
            if (_remoteShareZoom <= 1.001) return;
            _remoteShareDragging = true;
            _remoteShareDragStart = e.GetPosition(v);
            _remoteShareDragPanX = _remoteSharePanX;
            _remoteShareDragPanY = _remoteSharePanY;
            v.CaptureMouse();
            e.Handled = true;
        }

        private void OnRemoteSharePointerMove(object sender, MouseEventArgs e)
        {
            // Pan is the start pan plus the total pointer offset since the drag began, so each
            // move recomputes from the start. Example: start pan (−50, 0), start point (200, 100),
            // pointer at (260, 90) asks for pan (10, −10) before clamping. A move without the left
            // button pressed ends the drag instead.
            if (!_remoteShareDragging || _remoteScreenView is not { } v) return;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndRemoteShareDrag();
                return;
            }
            var p = e.GetPosition(v);
            ApplyRemoteShareZoom(_remoteShareZoom,
                _remoteShareDragPanX + (p.X - _remoteShareDragStart.X),
                _remoteShareDragPanY + (p.Y - _remoteShareDragStart.Y));
            e.Handled = true;
        }

        private void OnRemoteSharePointerUp(object sender, MouseButtonEventArgs e) => EndRemoteShareDrag();

        private void EndRemoteShareDrag()
        {
            // Safe to call when no drag is active; it then does nothing.
            if (!_remoteShareDragging) return;
            _remoteShareDragging = false;
            _remoteScreenView?.ReleaseMouseCapture();
        }

        private void ApplyRemoteShareZoom(double zoom, double panX, double panY)
        {
            // Zoom and pan fields change only here. Zoom is clamped, then pan is clamped for that
            // zoom and the view size, and pan is forced to zero at 1x. The values reach the view
            // only when its RenderTransform is a group with a ScaleTransform first and a
            // TranslateTransform second; otherwise only the fields change. With no view size,
            // nothing happens.
            if (_remoteScreenView is not { } v) return;
            if (v.ActualWidth <= 0 || v.ActualHeight <= 0) return;
            double zc = ShareZoomLogic.ClampZoom(zoom);
            var (px, py) = ShareZoomLogic.ClampPan(zc, v.ActualWidth, v.ActualHeight, panX, panY);
            if (zc <= 1.001) { px = 0; py = 0; }
            _remoteShareZoom = zc;
            _remoteSharePanX = px;
            _remoteSharePanY = py;
            if (v.RenderTransform is TransformGroup group && group.Children.Count >= 2
                && group.Children[0] is ScaleTransform st && group.Children[1] is TranslateTransform tt)
            {
                st.ScaleX = zc;
                st.ScaleY = zc;
                tt.X = px;
                tt.Y = py;
            }
        }

        private void ResetRemoteShareZoom()
        {
            // Any drag is ended first, so mouse capture is released before returning to 1x with no
            // pan.
            EndRemoteShareDrag();
            ApplyRemoteShareZoom(1.0, 0, 0);
            NordeLixLog.D("share(receiver): 缩放复位 1x");
        }

        public void DidStartRemoteShare(IScreenShare screenShare, string sessionId)
        {
            NordeLixLog.D($"receiver: 对端开始共享 sessionId={sessionId} role={Role}");
            // 自环保护:忽略本端自己开的共享会话,
            // 否则 client 自己也会把本端共享当成"对端共享"再自收自显示。
            if (!string.IsNullOrEmpty(_shareSessionId) && _shareSessionId == sessionId)
            {
                NordeLixLog.D($"receiver: 忽略本端自己的共享会话(自环保护)sid={sessionId}");
                return;
            }
            // Zoom is reset, the resume-watch timer is stopped and dropped, and the strip's
            // paused, collapsed, moved and anchor state is cleared. A student also sets
            // _screenSharing so the incoming share counts as active for it.
            _remoteSharing = true;
            ResetRemoteShareZoom();  // 新一轮对端共享从 1x 起
            _resumeWatchTimer?.Stop();
            _resumeWatchTimer = null;
            // 新一轮对端共享开始,恢复视图态(清手动享看暂停、视频条收起态与位置)
            _participantSharePaused = false;
            _participantVideosCollapsed = false;
            _participantVideosUserMoved = false;
            _participantVideosAnchor = null;
            if (Role == Role.Participant)
            {
                _screenSharing = true;
            }
            StatusLabel.Text = Role == Role.Host ? "屏幕共享: 参会者已开始共享(自动显示)" : "屏幕共享: 对端已开启(自动显示)";
            UpdateParticipantShareLayout();
            UpdateParticipantShareVideoUi();
        }

        public void DidEndRemoteShare(IScreenShare screenShare, string sessionId)
        {
            NordeLixLog.D($"receiver: 对端结束共享 sessionId={sessionId}");
            // 共享音频收尾打统计——仅在播放器实际启动过时打
            if (_shareAudioPlayer is { } sap)
            {
                NordeLixLog.D($"shareAudioPlayer: 停止(见底={sap.Underruns} 溢出={sap.Overflows} 钳制={sap.Trimmed} 已播={sap.PlayedFrames})");
                sap.Stop();
                _shareAudioPlayer = null;
            }
            // 自环保护:忽略本端自己的共享结束回调(对称于 DidStartRemoteShare 的自环保护)
            if (!string.IsNullOrEmpty(_shareSessionId) && _shareSessionId == sessionId)
            {
                NordeLixLog.D($"receiver: 忽略本端自己的共享会话结束(自环保护)sid={sessionId}");
                return;
            }
            // For a remote session, zoom and the paused state are cleared even when this client is
            // still sending. The return below then leaves the strip, student state and layout
            // untouched.
            _remoteSharing = false;
            ResetRemoteShareZoom();
            _participantSharePaused = false; // 对端结束共享后清手动暂停态(下一轮可正常自动收证)
            // 本端仍在发送共享时,忽略对端的结束事件,避免拆掉自己的共享。
            if (_localSharing)
            {
                NordeLixLog.D($"receiver: 对端结束共享,但本端仍在发送,保留本端共享态 sid={sessionId}");
                return;
            }
            _participantVideosCollapsed = false;
            _participantVideosAnchor = null;
            // A student leaves annotation and fullscreen when the remote share ends. The host only
            // gets the status text and layout refresh.
            if (Role == Role.Participant)
            {
                _screenSharing = false;
                ExitParticipantAnnotation();
                ExitParticipantShareFullscreen();
            }
            else if (_localSharing)
            {
                // 防护:正在发送本地共享时,对端共享结束不应抢占本地分享态。
                return;
            }
            StatusLabel.Text = Role == Role.Host ? "屏幕共享: 参会者已停止共享" : "屏幕共享: 对端已停止";
            UpdateParticipantShareLayout();
            UpdateParticipantShareVideoUi();
        }

        public void DidReplaceShare(IScreenShare screenShare, string oldSessionId, string newSessionId)
        {
            // 强制单一发送共享:有新的共享起来时,旧的让位,只保留最新那一个。
            // 本端正在发送的共享被别处的新共享挤掉时,停掉自己的本地共享。
            if (!_features.SingleSharePublisher) return;
            NordeLixLog.D($"sender: 本地共享被替换 old={oldSessionId} new={newSessionId}");
            if (!_localSharing) return;
            StatusLabel.Text = "屏幕共享: 已被新的共享替换,已自动停止";
            StopScreenSharing();
        }

        // MARK: - IScreenAnnotationDelegate

        public void DidConnect(IScreenAnnotation annotation, string roomId)
        {
            StatusLabel.Text = "标注: 已连接转发服务";
            // The current local session id, or "nil", is logged with the connect so annotation
            // links can be matched to a share.
            NordeLixLog.D($"annot: 已连接 room={roomId} sessionId={_shareSessionId ?? "nil"}");
        }

        public void DidDisconnect(IScreenAnnotation annotation, NordeLixError reason)
        {
            StatusLabel.Text = "标注: 连接已断开";
            NordeLixLog.D($"annot: 断开 {reason?.Reason}");
        }

        public void DidError(IScreenAnnotation annotation, NordeLixError error)
        {
            // Unlike a share error, an annotation error leaves sharing running. It only updates
            // the status, logs, and reports unless the window has been left.
            StatusLabel.Text = $"标注错误 {error.Code}: {error.Reason}";
            NordeLixLog.D($"annot: 错误 {error.Code} {error.Reason}");
            if (!_left)
            {
                ErrorReporter.ReportErrorText(
                    category: "share",
                    exceptionType: "annotation error",
                    message: $"标注错误 {error.Code}: {error.Reason}",
                    page: "classroom",
                    context: new Dictionary<string, string> { { "code", error.Code.ToString() }, { "roomId", RoomId } });
            }
        }

        /// <summary>
        /// Remote annotation ops need no handling in this window.
        /// </summary>
        public void DidReceiveRemoteEvent(IScreenAnnotation annotation, string op)
        {
        }

        public void OnEditPermissionChanged(IScreenAnnotation annotation, bool allowed)
        {
            // 主持人「允许参会者标注」开关变化。
            NordeLixLog.D($"annot: 主持人{(allowed ? "开放" : "收回")}参会者标注权限");
            // Stored before the refresh, because UpdateParticipantAnnotEntry reads
            // _participantAnnotAllowed.
            _participantAnnotAllowed = allowed;
            // 收回时立即退出参会者本端标注态。
            if (!allowed && _annotating) ExitParticipantAnnotation();
            UpdateParticipantAnnotEntry();
        }

        /// <summary>
        /// 同步参会者「标注」入口可用性:
        /// 后端开关 annotation && 主持人授权同时满足才可用。
        /// 这里只处理参会者。
        /// </summary>
        private void UpdateParticipantAnnotEntry()
        {
            // The host's button state is set in ApplyHostPromotion. For a student, the button
            // depends on both AnnotationRelay and the permission, and the tooltip names which one
            // is missing.
            if (Role != Role.Participant) return;
            bool enabled = _features.AnnotationRelay && _participantAnnotAllowed;
            AnnotationButton.IsEnabled = enabled;
            AnnotationButton.ToolTip = enabled
                ? null
                : (_features.AnnotationRelay ? "等待主持人允许标注" : "当前房间不支持标注");
        }

        public void ObjectCountDidChange(IScreenAnnotation annotation, int count)
        {
            // The count is shown as given, zero included.
            StatusLabel.Text = $"标注对象 {count} 个";
        }
    }
}
