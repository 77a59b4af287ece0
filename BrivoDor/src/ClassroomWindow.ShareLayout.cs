/*
 * Drives the screen-share lifecycle of the classroom window and lays out the floating
 * interactive-video panel that appears while a remote screen is on show. Starting the receiver,
 * stopping a share and resuming the receiver are chained through the flags _autoReceiverStarted
 * and _autoReceiveWanted. StopScreenSharing resets sharing and annotation state, restores a window
 * that a host share minimized, and then rebuilds the participant layout.
 * UpdateParticipantShareLayout switches the stage between the shared screen and the member wall
 * and hands off to ApplyParticipantVideoColumnUi, which sizes the video tiles and mutes or resumes
 * the remote camera through SyncInteractiveVideoStreams. The panel position is stored as a
 * right-edge X plus a top Y, and the placement, drag and clamp methods all read and write that
 * anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NordeLix;

namespace BrivoDor;

public partial class ClassroomWindow
{
    /// <summary>
    /// Starts a receiver session only once per cycle of _autoReceiverStarted, so a caller that
    /// wants a fresh start must clear that flag first, as RestartAutoReceiverAfterLocalShare does.
    /// </summary>
    private void StartScreenShareReceiver()
    {
        if (_autoReceiverStarted) return;
        // Receiver role at 2560x1440 and at most 25 fps, carrying the room token for the
        // transport.
        var rcfg = new ScreenShareConfig(RoomId, ScreenShareRole.Receiver,
            new WsScreenShareTransport("wss://sfu.example"))
        { Width = 2560, Height = 1440, MaxFrameRate = 25, RoomToken = RoomToken };
        _screenShareService?.Start(rcfg);
        // The flag is set after the start request, so repeat calls return at the guard until
        // StopScreenSharing or the restart path clears it.
        _autoReceiverStarted = true;
        // A participant joins the annotation channel here unless this end is already annotating.
        if (!_annotating) JoinParticipantAnnotationChannel();
    }

    // ---------------- 共享态:自动最小化 / 还原 ----------------

    private void MinimizeForShare()
    {
        // Only the host window steps aside during its own share; participants keep their window as
        // it is.
        if (Role != Role.Host) return;
        _minimizedForShare = true;
        // Remembers whether the user had already minimized, so that RestoreAfterShare does not
        // bring back a window the user chose to hide.
        _wasMinimizedBeforeShare = WindowState == WindowState.Minimized;
        if (!_wasMinimizedBeforeShare)
        {
            // 记住最小化之前的状态(最大化/普通)
            _windowStateBeforeShare = WindowState;
            WindowState = WindowState.Minimized;
        }

        // 互动区浮窗也让位,别挡关联共享顶部的课件
        if (_chatPanelVisible)
        {
            _ = ChatPanel;
            DetachChatPanelForShare();
        }

        NordeLixLog.D("share: 教室窗口已自动最小化(不遮挡共享内容)");
    }

    /// <summary>
    /// Undoes MinimizeForShare at most once per share, because the flag is cleared straight away; a
    /// call with no earlier minimize does nothing.
    /// </summary>
    private void RestoreAfterShare()
    {
        if (!_minimizedForShare) return;
        _minimizedForShare = false;

        // 离开房间时只复位标记,不要去恢复已销毁窗口。
        if (_left)
        {
            _wasMinimizedBeforeShare = false;
            return;
        }

        // Restores only when the window is still minimized and was not minimized before the share;
        // if the user restored it by hand during the share, nothing changes.
        if (WindowState == WindowState.Minimized && !_wasMinimizedBeforeShare)
        {
            // 用户本来没主动最小化 → 恢复到共享前的状态
            WindowState = _windowStateBeforeShare;
            Activate();
        }
        // Cleared on every path past the guard so that the next share records its own starting
        // state.
        _wasMinimizedBeforeShare = false;
        NordeLixLog.D("share: 教室窗口已恢复");
    }

    // ---------------- 共享控制 ----------------

    private void StopScreenSharing()
    {
        // Read before the flags below are reset; the receiver is restarted at the end only if auto
        // receiving was wanted and the room has not been left.
        bool shouldRestartReceiver = _autoReceiveWanted && !_left;
        _autoReceiveWanted = false;
        _autoReceiverStarted = false;
        _screenShareService?.Stop();
        TeardownScreenOverlay();

        // 标注旁路一并停掉。
        _annotationService?.Stop();
        // Annotation state is cleared along with the share, so the next share starts with
        // annotation off and participant permission withdrawn.
        _annotationServiceStarted = false;
        _annotating = false;
        _participantAnnotAllowed = false;
        _participantAnnotationJoined = false;
        AnnotationButton.Content = "标注";
        UpdateParticipantAnnotationToolbarVisibility();
        UpdateParticipantAnnotEntry();

        ShareButton.Content = "屏幕共享";
        ShareLabel.Text = "共享屏幕";
        SyncShareControlBar();
        // All three sharing flags and the session id are cleared before the layout calls below, so
        // UpdateParticipantShareLayout sees no active share.
        _localSharing = false;
        _screenSharing = false;
        _remoteSharing = false;
        _shareSessionId = null;
        UpdateJoinDanmakuPosition();
        // RestoreAfterShare checks _left itself and only resets its flags after leaving.
        RestoreAfterShare();
        // Layout is skipped after leaving because the window is being torn down.
        if (!_left) UpdateParticipantShareLayout();
        // Restart runs last, after every flag is reset, so the new receiver starts from clean
        // state.
        if (shouldRestartReceiver) RestartAutoReceiverAfterLocalShare();
    }

    /// <summary>
    /// 本端共享期间 Stop() 会 StopAllSessions(收流会话被收掉)。
    /// 共享结束后自动重启收流,避免后续收不到其他人共享。
    /// </summary>
    private void RestartAutoReceiverAfterLocalShare()
    {
        // Restart only while joined and still in the room.
        if (!_isJoined || _left) return;
        NordeLixLog.D("receiver: 本端共享结束,恢复自动收流(共享期间 SDK 的 Start() 已收掉收流会话)");
        // Clearing the flag gets past the once-only guard in StartScreenShareReceiver.
        _autoReceiverStarted = false;
        StartScreenShareReceiver();
    }

    private void UpdateParticipantShareButton()
    {
        ShareButton.Content = _localSharing ? "停止共享" : "共享屏幕";
        ShareLabel.Text = _localSharing ? "停止共享" : "共享屏幕";
    }

    // ---------------- 共享画面 + 视频显隐(共享中)----------------

    private void UpdateParticipantShareLayout()
    {
        // During the host's own share this layout is left untouched.
        if (Role == Role.Host && _localSharing) return;

        // RemoteShareUiActive picks between the shared-screen view (true) and the member wall
        // (false).
        bool show = RemoteShareUiActive;
        // The tooltip names share fullscreen only for a participant who is viewing a share.
        FullscreenButton.ToolTip = Role == Role.Participant && _screenSharing
            ? "全屏显示投屏画面 (Esc 退出)"
            : "放大课堂画面 (Esc 退出)";
        RemoteScreenArea.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ParticipantShareOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            Stage.ShowExtra();
            // In share mode the screen area and its overlay span both grid columns so the shared
            // screen fills the content grid; DualVideoPanel spans both columns in either mode.
            Grid.SetColumn(RemoteScreenArea, 0); Grid.SetColumnSpan(RemoteScreenArea, 2);
            Grid.SetColumn(ParticipantShareOverlay, 0); Grid.SetColumnSpan(ParticipantShareOverlay, 2);
            Grid.SetColumn(DualVideoPanel, 0); Grid.SetColumnSpan(DualVideoPanel, 2);
            if (_engine != null)
            {
                // Unbinds local and remote video from their current surfaces before they are
                // rebound to the floating tiles; the remote one only when a uid is known
                // (non-zero).
                _engine.SetupLocalVideo(IntPtr.Zero);
                if (_remoteUid != 0) _engine.SetupRemoteVideo(IntPtr.Zero, _remoteUid);
            }
            _wall?.DetachAll();
            _localVideoBound = false; _remoteVideoBound = false;
            // A position the user dragged to is kept across refreshes; otherwise the anchor is
            // dropped and the panel goes back to its default spot.
            if (!_participantVideosUserMoved) _participantVideosAnchor = null;
            ApplyParticipantVideoColumnUi();
            if (_participantVideosUserMoved) ClampParticipantVideosFloatingPosition();
            else ResetParticipantVideosFloatingPosition();
            // Resets the bind attempt count, binds now, and tries again at Render priority once
            // the tiles have been laid out.
            _videoBindAttempts = 0;
            TryBindVideosNow();
            Dispatcher.BeginInvoke(new Action(TryBindVideosNow), DispatcherPriority.Render);
        }
        else
        {
            Grid.SetColumn(RemoteScreenArea, 0); Grid.SetColumnSpan(RemoteScreenArea, 1);
            Grid.SetColumn(ParticipantShareOverlay, 0); Grid.SetColumnSpan(ParticipantShareOverlay, 1);
            Grid.SetColumn(DualVideoPanel, 0); Grid.SetColumnSpan(DualVideoPanel, 2);
            // Leaving share mode ends any pending remote bind retries before the wall takes over
            // the video.
            StopRemoteBindRetry();
            if (_engine != null)
            {
                _engine.SetupLocalVideo(IntPtr.Zero);
                if (_remoteUid != 0) _engine.SetupRemoteVideo(IntPtr.Zero, _remoteUid);
            }
            _localVideoBound = false; _remoteVideoBound = false;
            _wall?.DetachAll();
            Stage.ShowMemberWall();
            // Rebuilds the member wall with forceTracks so the videos unbound above are attached
            // to the wall again.
            RebuildMemberWall(force: true);
            // Drag state is cleared so the next share opens the panel at its default position.
            _participantVideosUserMoved = false;
            _participantVideosAnchor = null;
            _participantVideosDragging = false;
        }
        // Runs after either branch so that the remote camera stream follows the new layout.
        SyncInteractiveVideoStreams();
    }

    /// <summary>
    /// 互动视频收起或大屏让位时,停收远端摄像头流省带宽;展开/退出时恢复。
    /// </summary>
    private bool InteractiveVideoHidden()
    {
        // A participant hides the camera while a share is on or paused and the panel is collapsed
        // or the share is fullscreen; for example, paused and collapsed gives true.
        if (Role == Role.Participant)
            return (_screenSharing || _participantSharePaused)
                && (_participantVideosCollapsed || _participantShareFullscreen);
        // Any other role uses _shareVideosCollapsed while _screenSharing is set, and otherwise
        // hides only a collapsed panel during a remote share.
        if (_screenSharing) return _shareVideosCollapsed;
        return _remoteSharing && _participantVideosCollapsed;
    }

    private void SyncInteractiveVideoStreams()
    {
        if (_engine is null || _left) return;

        bool off = InteractiveVideoHidden();
        // Acts only on a change, so repeated calls do not send the mute again.
        if (off == _interactiveVideoOff) return;
        _interactiveVideoOff = off;
        // Mutes or resumes just the stream of _remoteUid.
        _engine.MuteRemoteVideo(_remoteUid, off);
        NordeLixLog.D(off
            ? $"video: 互动视频已关(收起/让位)uid={_remoteUid} —— 停收远端画面省流量"
            : $"video: 互动视频已开(展开)uid={_remoteUid} —— 恢复接收");
    }

    private void ApplyParticipantVideoColumnUi()
    {
        // A host with no remote share has no floating panel to lay out.
        if (Role == Role.Host && !_remoteSharing) return;

        // For a host the overlay follows the remote share; for a participant it follows a live or
        // paused screen share.
        bool mutualShareOverlay = Role == Role.Host
            ? _remoteSharing
            : (_screenSharing || _participantSharePaused);

        // Three states: floating panel, share fullscreen with everything hidden, and no share with
        // the overlay parts hidden.
        if (mutualShareOverlay && !_participantShareFullscreen)
        {
            // Collapsed becomes the capsule: glass and grip are hidden and both tiles shrink to
            // zero, so the panel narrows to the capsule.
            bool capsule = _participantVideosCollapsed;
            VideoOverlayGlass.Visibility = capsule ? Visibility.Collapsed : Visibility.Visible;
            ParticipantVideosGrip.Visibility = capsule ? Visibility.Collapsed : Visibility.Visible;
            ParticipantVideosCapsule.Visibility = capsule ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetRow(RemoteVideoTile, 1); Grid.SetColumn(RemoteVideoTile, 0);
            Grid.SetRow(LocalVideoTile, 2); Grid.SetColumn(LocalVideoTile, 0);
            if (capsule)
            {
                RemoteVideoTile.Width = 0;
                RemoteVideoTile.Height = 0;
                RemoteVideoTile.Margin = new Thickness(0);
                LocalVideoTile.Width = 0;
                LocalVideoTile.Height = 0;
                LocalVideoTile.Margin = new Thickness(0);
            }
            else
            {
                // Expanded tiles are 220x165 with 8px side margins, so the card is 236 wide, the
                // fallback width used by placement and drag.
                RemoteVideoTile.Width = ClassroomUiMetrics.VideoTileWidth;
                RemoteVideoTile.Height = ClassroomUiMetrics.VideoTileHeight;
                RemoteVideoTile.Margin = new Thickness(8, 0, 8, 0);
                LocalVideoTile.Width = ClassroomUiMetrics.VideoTileWidth;
                LocalVideoTile.Height = ClassroomUiMetrics.VideoTileHeight;
                LocalVideoTile.Margin = new Thickness(8, 8, 8, 8);
            }
            UpdateParticipantVideosParticipantUi();
            ApplyParticipantVideosToggleVisuals();
            Panel.SetZIndex(DualVideoPanel, 10);
        }
        else if (_participantShareFullscreen)
        {
            // Share fullscreen hides the whole video panel, including its toggle.
            VideoOverlayGlass.Visibility = Visibility.Collapsed;
            ParticipantVideosGrip.Visibility = Visibility.Collapsed;
            ParticipantVideosCapsule.Visibility = Visibility.Collapsed;
            RemoteVideoTile.Width = 0; RemoteVideoTile.Height = 0; RemoteVideoTile.Margin = new Thickness(0);
            LocalVideoTile.Width = 0; LocalVideoTile.Height = 0; LocalVideoTile.Margin = new Thickness(0);
            ParticipantVideosToggleButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            VideoOverlayGlass.Visibility = Visibility.Collapsed;
            ParticipantVideosGrip.Visibility = Visibility.Collapsed;
            ParticipantVideosCapsule.Visibility = Visibility.Collapsed;
            ParticipantVideosToggleButton.Visibility = Visibility.Collapsed;
        }
        // Runs on every branch so that the camera mute follows the new panel state.
        SyncInteractiveVideoStreams();
    }

    /// <summary>
    /// Fills both member counts and rebuilds the capsule avatars from scratch on each call.
    /// </summary>
    private void UpdateParticipantVideosParticipantUi()
    {
        SyncShareVideoPanelsMic();

        // 人数至少按 2 计;头像最多显示 4 个,超出部分显示 +N。
        int count = Math.Max(2, 1 + _remoteUids.Count);
        VideoOverlayCount.Text = count.ToString();
        VideoCapsuleCount.Text = count.ToString();
        VideoCapsuleAvatars.Children.Clear();
        // Self plus one remote name, then one more per extra remote uid; with 5 remote uids that
        // makes 6 heads.
        var heads = new List<string> { SelfAvatarName(), RemoteAvatarName() };
        for (int i = 1; i < _remoteUids.Count; i++) heads.Add(RemoteAvatarName()); // 其他远端(同学)
        var avatarPalette = new[]
        {
            (Color.FromRgb(220, 235, 246), Color.FromRgb(60, 94, 120)),
            (Color.FromRgb(243, 227, 212), Color.FromRgb(107, 85, 68)),
            (Color.FromRgb(223, 244, 238), Color.FromRgb(47, 107, 92)),
            (Color.FromRgb(233, 230, 246), Color.FromRgb(90, 78, 124)),
        };
        // Up to 4 avatars; in the 5-remote example count is 6 and shown is 4, so "+2" follows.
        int shown = Math.Min(4, heads.Count);
        for (int i = 0; i < shown; i++)
        {
            // With at most 4 avatars shown, each one gets its own palette entry.
            var (avatarBg, avatarFg) = avatarPalette[i % avatarPalette.Length];
            // Each avatar shows the first character of its name, or "?" for an empty name.
            var ava = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                Background = new SolidColorBrush(avatarBg),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x29, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 4),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = heads[i].Length > 0 ? heads[i].Substring(0, 1) : "?",
                    FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(avatarFg),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            VideoCapsuleAvatars.Children.Add(ava);
        }
        // The overflow label is added only when the count goes past the avatars shown.
        if (count > shown)
            VideoCapsuleAvatars.Children.Add(new TextBlock
            {
                Text = $"+{count - shown}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0xA6, 0xB4)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 1, 0, 0),
                IsHitTestVisible = false,
            });
    }

    private void ApplyParticipantVideosToggleVisuals()
    {
        // One tooltip is shared by the toggle and the capsule expand button.
        string tip = _participantVideosCollapsed
            ? "展开互动视频(点胶囊任意处也可展开)"
            : "收起互动视频";
        ParticipantVideosToggleButton.ToolTip = tip;
        ParticipantVideosExpandButton.ToolTip = tip;
    }

    // ---------------- 浮层位置 + 收起/展开 + 拖拽 ----------------

    /// <summary>
    /// 清除用户拖拽落点,把浮层放回默认位置(贴右、垂直居中)。
    /// </summary>
    private void ResetParticipantVideosFloatingPosition()
    {
        // Clearing the user position before placing makes PlaceParticipantVideosOverlay take its
        // default branch.
        _participantVideosUserMoved = false;
        _participantVideosAnchor = null;
        PlaceParticipantVideosOverlay();
        _participantVideosDragging = false;
    }

    private void PlaceParticipantVideosOverlay()
    {
        // Before the grid has a size nothing can be clamped, so the panel is simply aligned right
        // and centred with the default right margin.
        if (ContentGrid.ActualWidth <= 0 || ContentGrid.ActualHeight <= 0)
        {
            DualVideoPanel.HorizontalAlignment = HorizontalAlignment.Right;
            DualVideoPanel.VerticalAlignment = VerticalAlignment.Center;
            DualVideoPanel.Margin = new Thickness(0, 0,
                (_participantVideosCollapsed ? 0 : 24) + ChatPanelOverlapWidth(), 0);
            return;
        }

        // Forces a layout pass so that ActualWidth and ActualHeight reflect the collapsed or
        // expanded size; the fallbacks are 58x190 for the capsule and 236x392 for the card.
        DualVideoPanel.UpdateLayout();
        double panelW = DualVideoPanel.ActualWidth > 0 ? DualVideoPanel.ActualWidth
            : (_participantVideosCollapsed ? 58 : 236);
        double panelH = DualVideoPanel.ActualHeight > 0 ? DualVideoPanel.ActualHeight
            : (_participantVideosCollapsed ? 190 : 392);
        double usableW = ParticipantVideosUsableWidth();

        double marginRight, top;
        // The anchor is right-edge X and top Y in ContentGrid coordinates, so the right margin is
        // the grid width minus X.
        if (_participantVideosUserMoved && _participantVideosAnchor is { } a)
        {
            marginRight = ContentGrid.ActualWidth - a.X;
            top = a.Y;
        }
        else
        {
            // Default position: 24px in from the right when expanded, 0 for the capsule, plus any
            // chat overlap; centred vertically.
            marginRight = (_participantVideosCollapsed ? 0 : 24) + ChatPanelOverlapWidth();
            top = Math.Max(0, (ContentGrid.ActualHeight - panelH) / 2);
        }
        // Keeps the panel inside the usable area; with usableW 1000 and panelW 236 the right
        // margin is held within 0..764.
        marginRight = Math.Clamp(marginRight, 0, Math.Max(0, usableW - panelW));
        top = Math.Clamp(top, 0, Math.Max(0, ContentGrid.ActualHeight - panelH));

        DualVideoPanel.HorizontalAlignment = HorizontalAlignment.Right;
        DualVideoPanel.VerticalAlignment = VerticalAlignment.Top;
        DualVideoPanel.Margin = new Thickness(0, top, marginRight, 0);
        // The anchor is rewritten from the clamped values so that a shrinking grid pulls a stored
        // position back inside.
        if (_participantVideosUserMoved)
            _participantVideosAnchor = new Point(ContentGrid.ActualWidth - marginRight, top);
    }

    private double ChatPanelOverlapWidth()
    {
        // Overlap counts only while the chat panel is shown, not detached for a share, and its
        // window exists and is visible.
        if (!_chatPanelVisible || _chatPanelShareDetached) return 0;
        ChatSurfaceWindow? panel = _chatPanelWindow;
        if (panel is null || !panel.IsVisible) return 0;

        double chatW = _chatPanelWindow!.Width;
        // Ignores widths that are NaN, infinite or at most 4, subtracts 4px and caps at the grid
        // width; a 320-wide chat gives 316.
        if (double.IsNaN(chatW) || double.IsInfinity(chatW) || chatW <= 4) return 0;
        return Math.Min(chatW - 4, Math.Max(0, ContentGrid.ActualWidth));
    }

    private double ParticipantVideosUsableWidth()
        => Math.Max(0, ContentGrid.ActualWidth - ChatPanelOverlapWidth());

    private void OnParticipantVideosHostAreaChanged()
    {
        // No re-placing while there is no remote share UI or the share is fullscreen.
        if (!RemoteShareUiActive || _participantShareFullscreen) return;
        PlaceParticipantVideosOverlay();
    }

    private void BeginParticipantVideosDrag(UIElement surface, MouseButtonEventArgs e)
    {
        if (!RemoteShareUiActive || _participantShareFullscreen) return;
        // Drags start only on a pressed button.
        if (e.ButtonState != MouseButtonState.Pressed) return;

        _participantVideosDragging = true;
        _participantVideosDragMoved = false;
        _participantVideosDragStartMouse = e.GetPosition(ContentGrid);

        // 初始锚点 = 当前浮层「右边缘 X + 顶部 Y」
        double rightX = ContentGrid.ActualWidth - DualVideoPanel.Margin.Right;
        _participantVideosDragStartAnchor = new Point(rightX, DualVideoPanel.Margin.Top);
        // Capturing the mouse keeps move and up events arriving once the pointer leaves the grip
        // or capsule.
        surface.CaptureMouse();
        e.Handled = true;
    }

    private void MoveParticipantVideosDrag(MouseEventArgs e)
    {
        if (!_participantVideosDragging) return;
        Point p = e.GetPosition(ContentGrid);
        double dx = p.X - _participantVideosDragStartMouse.X;
        double dy = p.Y - _participantVideosDragStartMouse.Y;

        // 防误触 4px 阈值:X 与 Y 幅度累计不足就继续等待,直到明确拖动才接管。
        if (!_participantVideosDragMoved && Math.Abs(dx) + Math.Abs(dy) < 4) return;
        // Once the threshold is passed the flag stays set for the rest of this drag, so small
        // moves after that still track.
        _participantVideosDragMoved = true;

        // The fallback sizes are the expanded card's, also while the panel is collapsed.
        double panelW = DualVideoPanel.ActualWidth > 0 ? DualVideoPanel.ActualWidth : 236;
        double panelH = DualVideoPanel.ActualHeight > 0 ? DualVideoPanel.ActualHeight : 392;
        double usableW = ParticipantVideosUsableWidth();
        // The right edge stays between the panel width and the usable width; with panelW 236 and
        // usableW 1000 the new X lies in 236..1000.
        double minRightAnchor = Math.Min(panelW, usableW);

        double newRightX = Math.Clamp(_participantVideosDragStartAnchor.X + dx,
            minRightAnchor, Math.Max(minRightAnchor, usableW));
        double newY = Math.Clamp(_participantVideosDragStartAnchor.Y + dy, 0,
            Math.Max(0, ContentGrid.ActualHeight - panelH));

        _participantVideosAnchor = new Point(newRightX, newY);
        _participantVideosUserMoved = true;

        DualVideoPanel.HorizontalAlignment = HorizontalAlignment.Right;
        DualVideoPanel.VerticalAlignment = VerticalAlignment.Top;
        // The right margin is worked out from the new anchor in the same way as in
        // PlaceParticipantVideosOverlay.
        DualVideoPanel.Margin = new Thickness(0, newY, ContentGrid.ActualWidth - newRightX, 0);
        e.Handled = true;
    }

    private void EndParticipantVideosDrag(UIElement surface, MouseButtonEventArgs e)
    {
        if (!_participantVideosDragging) return;
        _participantVideosDragging = false;
        surface.ReleaseMouseCapture();
        // A press without movement on the collapsed capsule counts as a click and expands it; a
        // real drag leaves it collapsed.
        if (!_participantVideosDragMoved && _participantVideosCollapsed)
            SetParticipantVideosCollapsed(false);
        e.Handled = true;
    }

    // Grip / Capsule 两个独立的按住区都接同一组拖拽方法。
    private void OnParticipantVideosGripDown(object sender, MouseButtonEventArgs e) => BeginParticipantVideosDrag(ParticipantVideosGrip, e);
    private void OnParticipantVideosGripMove(object sender, MouseEventArgs e) => MoveParticipantVideosDrag(e);
    private void OnParticipantVideosGripUp(object sender, MouseButtonEventArgs e) => EndParticipantVideosDrag(ParticipantVideosGrip, e);
    private void OnParticipantVideosCapsuleDown(object sender, MouseButtonEventArgs e) => BeginParticipantVideosDrag(ParticipantVideosCapsule, e);
    private void OnParticipantVideosCapsuleMove(object sender, MouseEventArgs e) => MoveParticipantVideosDrag(e);
    private void OnParticipantVideosCapsuleUp(object sender, MouseButtonEventArgs e) => EndParticipantVideosDrag(ParticipantVideosCapsule, e);

    /// <summary>
    /// Only a panel the user has moved is re-clamped; default placement is handled by
    /// ResetParticipantVideosFloatingPosition.
    /// </summary>
    private void ClampParticipantVideosFloatingPosition()
    {
        if (!RemoteShareUiActive || !_participantVideosUserMoved || _participantShareFullscreen) return;
        PlaceParticipantVideosOverlay();
    }

    private void UpdateParticipantShareVideoUi()
    {
        if (!RemoteShareUiActive) return;
        ParticipantSharePausedHint.Visibility = _participantSharePaused ? Visibility.Visible : Visibility.Collapsed;
        ApplyParticipantShareProblemUi();
    }

    private void ApplyParticipantShareProblemUi()
    {
        // The error box stays hidden while the share is paused, even if a problem message is set.
        bool show = _shareReceiveProblem != null && RemoteShareUiActive && !_participantSharePaused;
        ParticipantShareErrorHint.Text = _shareReceiveProblem ?? "";
        ParticipantShareErrorBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetParticipantVideosCollapsed(bool collapsed)
    {
        if (!RemoteShareUiActive) return;
        // The change is read before the write, so layout is reapplied on every call but status and
        // log update only on a real toggle.
        bool changed = _participantVideosCollapsed != collapsed;
        _participantVideosCollapsed = collapsed;
        ApplyParticipantVideoColumnUi();

        // 立即按新尺寸重新安放
        DualVideoPanel.UpdateLayout();
        if (_participantVideosUserMoved) ClampParticipantVideosFloatingPosition();
        else ResetParticipantVideosFloatingPosition();
        // The status and log lines below run only when the collapsed state actually changed.
        if (!changed) return;
        StatusLabel.Text = collapsed ? "屏幕共享: 已收起互动视频" : "屏幕共享: 已展开互动视频";
        NordeLixLog.D("receiver: 互动视频" + (collapsed ? "收起为 58 宽胶囊(贴右)" : "展开为 236 浮层卡片"));
    }

    private void OnParticipantVideosToggle(object sender, RoutedEventArgs e)
        => SetParticipantVideosCollapsed(!_participantVideosCollapsed);

    // ---------------- 学员端「投屏画面全屏」(独立于「放大课堂画面」)----------------

    private void OnParticipantShareFullscreenToggled(object sender, RoutedEventArgs e)
    {
        // Only participants have this share fullscreen mode.
        if (Role != Role.Participant) return;
        if (_participantShareFullscreen) ExitParticipantShareFullscreen();
        else EnterParticipantShareFullscreen();
    }

    private void EnterParticipantShareFullscreen()
    {
        // Entering needs a live share and is ignored if already in this mode.
        if (Role != Role.Participant || _participantShareFullscreen || !_screenSharing) return;
        _participantShareFullscreen = true;
        // An already fullscreen or maximized window is reused and nothing is saved;
        // _shareFsChangedWindowState records whether exit has to restore style, resize mode and
        // state.
        if (!_fullscreen && WindowState != WindowState.Maximized)
        {
            _shareFsPrevStyle = WindowStyle;
            _shareFsPrevResizeMode = ResizeMode;
            _shareFsPrevState = WindowState;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _shareFsChangedWindowState = true;
        }
        UpdateParticipantShareFullscreenUi();
        StatusLabel.Text = "屏幕共享: 已全屏显示投屏画面";
        NordeLixLog.D("receiver: 投屏画面进入全屏");
    }

    private void ExitParticipantShareFullscreen()
    {
        if (Role != Role.Participant || !_participantShareFullscreen) return;
        _participantShareFullscreen = false;
        // The saved window settings are put back only if entry changed them.
        if (_shareFsChangedWindowState)
        {
            _shareFsChangedWindowState = false;
            WindowStyle = _shareFsPrevStyle;
            ResizeMode = _shareFsPrevResizeMode;
            WindowState = _shareFsPrevState;
        }
        UpdateParticipantShareFullscreenUi();
        StatusLabel.Text = "屏幕共享: 已退出全屏";
        NordeLixLog.D("receiver: 投屏画面退出全屏");
    }

    /// <summary>
    /// 投屏画面全屏:隐藏顶栏与侧栏,去掉舞台边距和圆角;退出时恢复边距和圆角。
    /// </summary>
    private void UpdateParticipantShareFullscreenUi()
    {
        if (Role != Role.Participant) return;
        bool fs = _participantShareFullscreen;

        TopBar.Visibility = fs ? Visibility.Collapsed : Visibility.Visible;
        // The side panel is hidden on entry only; leaving fullscreen does not show it again here.
        if (fs) SidePanel.Visibility = Visibility.Collapsed;

        Stage.Margin = fs ? new Thickness(0) : new Thickness(16, 14, 16, 16);
        Stage.StageRoot.CornerRadius = fs ? new CornerRadius(0) : new CornerRadius(20);
        ContentGrid.Margin = fs ? new Thickness(0) : new Thickness(14);
        // The control bar stays visible in both states.
        ControlBar.Visibility = Visibility.Visible;
        UpdateParticipantAnnotationToolbarVisibility();

        ParticipantShareFullscreenBadge.Visibility = fs ? Visibility.Visible : Visibility.Collapsed;
        ParticipantShareFullscreenExit.Visibility = fs ? Visibility.Visible : Visibility.Collapsed;

        // Reapplies the video column so that the fullscreen branch hides or restores the tiles,
        // and then refreshes the paused and error hints.
        ApplyParticipantVideoColumnUi();
        UpdateParticipantShareVideoUi();
    }

    private void UpdateParticipantAnnotationToolbarVisibility()
    {
        if (Role != Role.Participant) return;
        AnnotationToolbar.Visibility = _annotating ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------- 共享恢复检测:3 秒后仍无共享则提示 ----------------

    private void ArmResumeShareWatch()
    {
        // Re-arming cancels any pending check, so only the latest 3 seconds count.
        _resumeWatchTimer?.Stop();
        _resumeWatchTimer = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The timer is one-shot and stops itself on its first tick.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _resumeWatchTimer = null;
            // If the share resumed or is paused within the 3 seconds, nothing changes; otherwise
            // the status is set and the layout is refreshed.
            if (_participantSharePaused || _screenSharing) return;
            StatusLabel.Text = "屏幕共享: 主持人当前未在共享课件";
            UpdateParticipantShareLayout();
            UpdateParticipantShareVideoUi();
        };
        timer.Start();
        _resumeWatchTimer = timer;
    }
}
