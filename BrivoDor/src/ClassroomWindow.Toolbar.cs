/*
 * Drives the classroom window's chat and members panel, hand raising, microphone and camera
 * toggles, fullscreen and the start of a local screen share, keeping the main window, a separate
 * chat panel window and the share control bar in step. Panel display goes through
 * SetChatPanelVisible. A host who is sharing gets a detached, topmost chat window. Everyone else
 * gets the embedded SidePanel. The _chatPanelShareDetached flag pairs DetachChatPanelForShare with
 * ReattachChatPanel. Member lists, overlays and share-dock tiles are rebuilt from shared fields
 * such as _remoteUids, _remoteUid, _remoteLeft, _remoteCameraOff and _localCameraOff, so the
 * toggle handlers update those fields before calling the sync methods. Starting a share stops
 * receiving, builds a sender config from the picked target, minimizes the window unless it is the
 * target, installs the host overlay, then starts the service and sets the sharing flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NordeLix;
using BrivoDor.Meeting;
using BrivoDor.UI;

namespace BrivoDor;

public partial class ClassroomWindow : Window, INordeLixEngineDelegate, IScreenShareDelegate, IScreenAnnotationDelegate
{
    /// <summary>
    /// Single entry point for showing or hiding the panel. The tab argument is stored only when
    /// showing, so hiding keeps the last tab for the next open. Both button dots and the share bar
    /// indicators come from visible plus tab, so at most one of chat or members reads as active.
    /// </summary>
    private void SetChatPanelVisible(bool visible, PanelTab tab = PanelTab.Messages)
    {
        _chatPanelVisible = visible;
        if (visible) _panelTab = tab;
        bool chatTabActive = visible && _panelTab == PanelTab.Messages;
        bool membersTabActive = visible && _panelTab == PanelTab.Members;
        SetChatButtonState(chatTabActive);
        SetMembersButtonState(membersTabActive);
        _shareControlBarWindow?.SetChatActive(chatTabActive);
        _shareControlBarWindow?.SetMembersActive(membersTabActive);
        // Only a sharing host uses the detached window; a participant who is sharing still gets
        // the embedded SidePanel.
        bool sharing = Role == Role.Host && _screenSharing;
        if (visible)
        {
            // Opening the panel clears the unread state whichever tab is shown.
            SetChatUnread(false);
            if (sharing)
            {
                // 共享中教室窗口保持最小化,聊天面板拆出独立窗口显示
                SidePanel.Visibility = Visibility.Collapsed;
                var panel = ChatPanel;
                SyncMembersPanel(panel);
                // Detaching hides the window before clearing Owner, so it has to run before Show
                // or it would hide the panel that was just shown.
                DetachChatPanelForShare();
                panel.Show();
                panel.ShowTab(_panelTab);
                // Runs after Show; PositionChatPanelForShare returns early unless
                // _chatPanelVisible, which was already set at the top of this method.
                PositionChatPanelForShare();
                if (_panelTab == PanelTab.Messages) { panel.Activate(); panel.FocusInput(); }
                NordeLixLog.D($"chat: 共享中聊天面板独立显示 tab={_panelTab}(教室窗口保持最小化)");
            }
            else
            {
                // 非共享:使用教室窗口内置的侧边面板
                if (_chatPanelWindow is { IsVisible: true }) _chatPanelWindow.Hide();
                ReattachChatPanel();
                SidePanel.Visibility = Visibility.Visible;
                // In the SidePanel, tab index 0 is used for members and 2 for messages.
                SidePanel.ShowTab(_panelTab == PanelTab.Members ? 0 : 2);
                // The embedded panel is refilled from the whole history because AppendChat only
                // adds bubbles to it while it is visible.
                SidePanel.SetBubbles(_chatHistory);
                SyncMembersPanel();
                if (_panelTab == PanelTab.Messages) SidePanel.FocusInput();
            }
        }
        else
        {
            SidePanel.Visibility = Visibility.Collapsed;
            if (_chatPanelWindow is { IsVisible: true } win) win.Hide();
        }
        // Showing or hiding the panel changes the space left for participant videos, so the video
        // area and column are recomputed on every call.
        OnParticipantVideosHostAreaChanged();
        ApplyParticipantVideoColumnUi();
    }

    /// <summary>共享时把独立聊天面板从教室 owner 树脱开并置顶(Topmost),
    /// 避免随教室窗口隐藏/最小化消失。</summary>
    private void DetachChatPanelForShare()
    {
        if (_chatPanelWindow is null) return;
        if (_chatPanelWindow.IsVisible) _chatPanelWindow.Hide();      // 再 Owner=null 前须隐藏(WPF 限制)
        // Topmost keeps the panel above the shared content while the classroom window is
        // minimized.
        _chatPanelWindow.Topmost = true;
        _chatPanelWindow.Owner = null;
        // The flag lets ReattachChatPanel undo exactly one detach.
        _chatPanelShareDetached = true;
    }

    /// <summary> 共享结束把聊天面板挂回教室窗口 owner 树,保持与教室窗口的隐藏/恢复联动。 </summary>
    private void ReattachChatPanel()
    {
        // A cheap no-op when nothing was detached, which lets every non-sharing show call it.
        if (_chatPanelWindow is null || !_chatPanelShareDetached) return;
        _chatPanelWindow.Topmost = false;
        // Setting Owner can throw while the window is closing; the error is only logged and the
        // flag is still cleared, so there is no retry.
        try { _chatPanelWindow.Owner = this; }
        catch (Exception e) { NordeLixLog.D($"chat: 聊天面板 owner 恢复失败(窗口收尾中):{e.Message}"); }
        _chatPanelShareDetached = false;
    }

    /// <summary>共享中聊天面板水平居中于共享栏,位于共享栏(或可见的浮动工具条)上方;
    /// 用户拖动过则保持相对共享栏的偏移。</summary>
    private void PositionChatPanelForShare()
    {
        if (_chatPanelWindow is null || !_chatPanelVisible) return;
        // An unmeasured bar (width 0) would give meaningless centering, so positioning waits until
        // the bar has a width.
        if (_shareControlBarWindow is null || _shareControlBarWindow.Width <= 0) return;
        var bar = _shareControlBarWindow;
        // 共享中手拖过聊天面板 → 始终锚定该偏移
        if (_chatPanelUserMoved && _chatPanelDragOffset is { } snapshot)
        {
            // The offset is relative to the bar's top-left corner, e.g. bar at (400, 900) with a
            // snapshot of (-50, -600) puts the panel at (350, 300).
            _chatPanelWindow.Left = bar.Left + snapshot.X;
            _chatPanelWindow.Top = bar.Top + snapshot.Y;
            return;
        }
        double anchorTop = bar.Top;
        // A visible floating toolbar's top replaces the bar's top as the anchor.
        if (_toolbarWindow is { IsVisible: true }) anchorTop = _toolbarWindow.Top;
        // Centered with an 8-unit gap above the anchor, e.g. bar Left 300, Width 800, panel
        // 360×500, anchor 900 gives Left 300+(800-360)/2=520 and Top 900-500-8=392.
        _chatPanelWindow.Left = bar.Left + (bar.Width - _chatPanelWindow.Width) / 2;
        _chatPanelWindow.Top = anchorTop - _chatPanelWindow.Height - 8;
    }

    /// <summary>教室窗口移动/缩放时聊天面板跟随(贴右侧竖条);高度自适应视频区。</summary>
    private void PositionChatPanel()
    {
        if (_chatPanelWindow is null || !_chatPanelVisible) return;
        if (WindowState == WindowState.Minimized) return; // 勿用 Top/Height NaN 夹紧后污染聊天窗几何
        if (ContentGrid.ActualWidth <= 0 || ContentGrid.ActualHeight <= 0) return;
        // PointToScreen yields device pixels, and TransformFromDevice converts them to WPF units
        // so they match Left and Top under DPI scaling. Identity is used when no HwndSource is
        // attached.
        var src = PresentationSource.FromVisual(ContentGrid) as HwndSource;
        Matrix m = src?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Point gridTl = m.Transform(ContentGrid.PointToScreen(new Point(0, 0)));
        if (gridTl.X < -10000 || gridTl.Y < -10000) return; // 最小化残留布局坐标
        // The panel's right edge lines up with the grid's right edge minus the dock inset, shifted
        // out by the resize border, e.g. grid X 100, width 1200, inset 12, panel 360, border 6
        // gives 100+1200-12-360+6=934.
        _chatPanelWindow.Left = gridTl.X + ContentGrid.ActualWidth - OutgoingChatDock.CanvasTopRightInset - _chatPanelWindow.Width + (double)ChatSurfaceWindow.ResizeBorderThickness;
        _chatPanelWindow.Top = gridTl.Y - (double)ChatSurfaceWindow.ResizeBorderThickness;
        // Height follows the content grid plus the border but never drops below 160.
        _chatPanelWindow.Height = Math.Max(160, ContentGrid.ActualHeight + (double)ChatSurfaceWindow.ResizeBorderThickness);
        OnParticipantVideosHostAreaChanged();
    }

    private void SetChatUnread(bool unread)
    {
        _chatUnread = unread;
        // The main window's dot stays hidden while the panel is open, but the share bar always
        // receives the raw flag.
        ChatUnreadDot.Visibility = unread && !_chatPanelVisible ? Visibility.Visible : Visibility.Collapsed;
        _shareControlBarWindow?.SetChatUnread(unread);
    }

    private void SetChatButtonState(bool active)
    {
        // Both brushes are reset to normal in every state; only the dot shows activity, and
        // activating also hides the unread dot.
        ChatButton.Background = (Brush)FindResource("CtrlNormalBg");
        ChatButton.Foreground = (Brush)FindResource("CtrlStateNormalFg");
        ChatPanelDot.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active) ChatUnreadDot.Visibility = Visibility.Collapsed;
    }

    private void SetMembersButtonState(bool active)
    {
        MembersButton.Background = (Brush)FindResource("CtrlNormalBg");
        MembersButton.Foreground = (Brush)FindResource("CtrlStateNormalFg");
        MembersPanelDot.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>成员名单:本端在首位(角色 · 我),远端按当前对端优先、uid 升序;
    /// 摄像头:开启/关闭(对端离开或关闭摄像头时显示关闭)。</summary>
    private void SyncMembersPanel(ChatSurfaceWindow? panel = null)
    {
        // Defaults to the detached chat window; the SidePanel receives the same list on every
        // call.
        panel ??= _chatPanelWindow;
        // Frozen brushes are immutable, so they need no change tracking and can be shared freely.
        SolidColorBrush Freeze(byte r, byte g, byte b) { var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br; }
        string selfRole = Role == Role.Host ? "主持人" : "参会者";
        string remoteRole = Role == Role.Host ? "参会者" : "主持人";
        string selfName = SelfRealName();
        // Falls back to the role label when no real name is known.
        if (selfName.Length == 0) selfName = selfRole;
        var entries = new List<PanelMemberEntry>
        {
            new()
            {
                Name = selfName, RoleText = selfRole + " · 我",
                CameraOn = !_localCameraOff, IsSelf = true,
                AvatarBrush = Freeze(0xE6, 0xF7, 0xF3),
                AvatarForeground = Freeze(0x0A, 0x7B, 0x70),
            },
        };
        // The current peer sorts first (key 0), then the rest by ascending uid, e.g. uids {7, 3,
        // 5} with _remoteUid 5 list as 5, 3, 7.
        foreach (uint uid in _remoteUids.OrderBy(u => u == _remoteUid ? 0 : 1).ThenBy(u => u))
        {
            string name = _remoteNames.TryGetValue(uid, out var n) ? n.Trim() : "";
            if (name.Length == 0) name = uid.ToString();
            // The left and camera-off flags describe only _remoteUid, so every other remote uid is
            // listed with its camera on.
            bool cameraOn = !(_remoteLeft && uid == _remoteUid) && !(_remoteCameraOff && uid == _remoteUid);
            entries.Add(new PanelMemberEntry
            {
                Name = name, RoleText = remoteRole,
                CameraOn = cameraOn,
                AvatarBrush = Freeze(0xDC, 0xEB, 0xF6),
                AvatarForeground = Freeze(0x3C, 0x5E, 0x78),
            });
        }
        // Panel is null when no detached window exists; only the SidePanel is updated then.
        panel?.SetMembers(entries);
        SidePanel.SetClassMembers(entries);
    }

    private void SendChatInput()
    {
        // Input comes from ChatPanel while the detached window is visible, otherwise from the
        // SidePanel.
        string text = (_chatPanelWindow is { IsVisible: true } ? ChatPanel.InputText : SidePanel.InputText).Trim();
        if (text.Length == 0) return;
        string realName = SelfRealName();
        // The timestamp is Unix seconds in UTC; an empty real name is sent as null.
        var msg = new NordeLix.Message(text, _localUid, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            string.IsNullOrEmpty(realName) ? null : realName, Role);
        bool sent = _engine?.SendChatMessage(msg) ?? false;
        NordeLixLog.D($"chat: send ok={sent} text={text}");
        // The local echo and the clearing of both inputs happen only after the engine accepts the
        // message, so the text survives a failed send.
        if (sent)
        {
            AppendChat(ChatDisplayName(Role, realName, _localUid), text, mine: true);
            SidePanel.InputText = "";
            if (_chatPanelWindow is { IsVisible: true }) ChatPanel.InputText = "";
        }
        else StatusLabel.Text = "聊天发送失败,请重试";
    }

    /// <summary> 记入聊天历史(最多 500 条);内置面板可见时追加气泡,独立聊天面板始终追加。 </summary>
    private void AppendChat(string sender, string text, bool mine)
    {
        var entry = new ChatBubbleEntry { Sender = sender, Text = text, Mine = mine };
        // History is capped at 500 entries by dropping the oldest first.
        _chatHistory.Add(entry);
        while (_chatHistory.Count > 500) _chatHistory.RemoveAt(0);
        if (SidePanel.Visibility == Visibility.Visible)
            SidePanel.AppendBubble(entry);
        // ChatPanel receives every message, even while hidden, so it stays current without a
        // replay.
        ChatPanel.Append(sender, text, mine);
    }

    /// <summary>角色前缀(主持人/参会者);SDK 未知时返回空串(气泡直接显示昵称)。</summary>
    private static string RoleLabel(Role? role) => role switch
    {
        Role.Host => "主持人",
        Role.Participant => "参会者",
        _ => ""
    };

    /// <summary>
    /// 教室聊天显示名:有昵称 → 角色-昵称;
    /// 无昵称或昵称为"我"时回落到 Uid(角色-uid);角色未知时不加前缀。
    /// </summary>
    private static string ChatDisplayName(Role? role, string name, uint uid)
    {
        // SDK 未知时不得给 uid 误加「主持人-…」
        string n = (name ?? "").Trim();
        // For example, role Host with a blank name and uid 42 gives the host label, a hyphen and
        // 42; with an unknown role the result is the bare name or uid.
        string who = n.Length == 0 || n == "我" ? uid.ToString() : n;
        string label = RoleLabel(role);
        return label.Length > 0 ? $"{label}-{who}" : who;
    }

    /// <summary> 本人真实姓名:主持人取教师端昵称,参与者取进教室姓名。 </summary>
    private string SelfRealName() => Role == Role.Host
        ? (_hostName.Length > 0 ? _hostName : _participantName)
        : _participantName;

    /// <summary> 对方的真实姓名:本端是主持人对方就是参会者,反之亦然。 </summary>
    private string RemoteRealName() => Role == Role.Host ? _participantName : _hostName;

    /// <summary> 本端身份占位名:主持人 / 参会者。 </summary>
    private string SelfAvatarName() => Role == Role.Host ? "主持人" : "参会者";

    private string RemoteAvatarName() => Role == Role.Host ? "参会者" : "主持人";

    /// <summary> 远端离开后的占位文案。 </summary>
    private string RemoteLeftHintText() => "已退出教室";

    private void OnHandToggled(object sender, RoutedEventArgs e)
    {
        // A host's click only acknowledges an existing raise and is ignored otherwise. A
        // participant's click toggles its own flag and sends a raise or lower signal.
        if (Role == Role.Host)
        {
            if (!_remoteHandRaised) return;
            _engine?.SendHandSignal(NordeLix.HandSignal.Dismiss);
            // The remote flag is cleared locally right after sending, without waiting for any
            // reply.
            _remoteHandRaised = false;
            UpdateHandUi();
            StatusLabel.Text = "已消除举手,请回应参会者";
            NordeLixLog.D("hand: host dismissed");
            return;
        }
        _handRaised = !_handRaised;
        _engine?.SendHandSignal(_handRaised ? NordeLix.HandSignal.Raise : NordeLix.HandSignal.Lower);
        UpdateHandUi();
        StatusLabel.Text = _handRaised ? "已举手,主持人会看到你的状态" : "已取消举手";
        NordeLixLog.D($"hand: participant {(_handRaised ? "raise" : "lower")}");
    }

    /// <summary>
    /// 举手状态展示:
    /// - 参会者端:举手按钮始终可见,文案反映本端是否举手。
    /// - 主持人端:仅在对方举手时显示按钮与红点,点击后消除。
    /// 共享中(主持人)同步重排共享栏、工具条与信息条。
    /// </summary>
    private void UpdateHandUi()
    {
        if (Role == Role.Participant)
        {
            HandCell.Visibility = Visibility.Visible;
            HandButton.Content = _handRaised ? "已举手" : "举手";
            HandUnreadDot.Visibility = Visibility.Collapsed;
        }
        else
        {
            HandCell.Visibility = _remoteHandRaised ? Visibility.Visible : Visibility.Collapsed;
            HandButton.Content = "参会者举手";
            HandUnreadDot.Visibility = _remoteHandRaised ? Visibility.Visible : Visibility.Collapsed;
        }
        // The share bar always gets the remote flag, on the participant side too.
        _shareControlBarWindow?.SetHandRaised(_remoteHandRaised);
        // The share bar, toolbar and info HUD are repositioned only during a host share that has
        // an overlay window.
        if (Role == Role.Host && _screenSharing && _overlayWindow is not null)
        {
            PositionShareControlBar();
            PositionToolbarWindow();
            PositionClassInfoHud();
        }
        RebuildMemberWall(false);
    }

    private void OnFullscreenClick(object sender, RoutedEventArgs e)
    {
        // A sharing participant's button toggles share fullscreen instead and leaves _fullscreen
        // unchanged.
        if (Role == Role.Participant && _screenSharing)
        {
            OnParticipantShareFullscreenToggled(sender, e);
            return;
        }

        if (!_fullscreen)
        {
            // Style and resize mode are saved for the restore, and borderless plus maximized fills
            // the screen.
            _prevWindowStyle = WindowStyle;
            _prevResizeMode = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _prevWindowStyle;
            ResizeMode = _prevResizeMode;
            // Leaving fullscreen always returns to Normal, not to whatever state preceded entering
            // it.
            WindowState = WindowState.Normal;
        }
        _fullscreen = !_fullscreen;
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape leaves share fullscreen first; window fullscreen is exited only when share
        // fullscreen is off, so one press undoes one level.
        if (_participantShareFullscreen)
        {
            ExitParticipantShareFullscreen();
            e.Handled = true;
            return;
        }
        if (!_fullscreen) return;
        OnFullscreenClick(this, new RoutedEventArgs());
        e.Handled = true;
    }

    private void Join()
    {
        if (_engine is null) return;
        // The deferred camera check and the layout watchdog are started before JoinRoom is called.
        CheckCameraAfterJoinDeferred();
        StartVideoLayoutWatchdog();
        var joinOptions = new JoinOptions(RoomId, Uid)
        {
            Role = Role,
            RoomToken = RoomToken,
            InteractiveStreamProfile = new VideoProfile(_interactiveWidth, _interactiveHeight, _interactiveFrameRate),
        };
        _joinOptions = joinOptions;
        _engine.JoinRoom(joinOptions);
    }

    private void ApplyDebugSwitches()
    {
        if (!NoScreenRender) return;
        // A static flag, so it affects every instance of the service in the process.
        NordeLix.H265ScreenShareService.DebugSkipRender = true;
        NordeLixLog.D("receiver: -noScreenRender 已指定 ⇒ 收到共享帧只解码,不做颜色转换与渲染");
    }

    private void OnMicToggled(object sender, RoutedEventArgs e)
    {
        // State is read from the button caption. When it shows the mute caption,
        // SetMicEnabled(false) is sent and the caption flips to unmute; any other caption enables
        // the mic.
        bool isMuted = (MicButton.Content as string) == "静音麦克风";
        _engine?.SetMicEnabled(!isMuted);
        MicButton.Content = isMuted ? "取消静音" : "静音麦克风";
        ApplySpeakingVisuals();
        SyncShareControlBar();
        RebuildMemberWall(false);
    }

    private void OnCameraToggled(object sender, RoutedEventArgs e)
    {
        // Same caption test as the mic: the close caption means the camera is on, so the click
        // disables it.
        bool isOpen = (CameraButton.Content as string) == "关闭摄像头";
        _engine?.SetCameraEnabled(!isOpen);
        CameraButton.Content = isOpen ? "打开摄像头" : "关闭摄像头";
        // Set before the sync calls, because every overlay, member entry and share tile reads
        // _localCameraOff.
        _localCameraOff = isOpen;
        UpdateCameraOffOverlays();
        SyncMembersPanel();
        SyncShareControlBar();
        RebuildMemberWall(true);
    }

    private void UpdateAvatarPlaceholders()
    {
        LocalCameraOffOverlay.SetAvatar(SelfAvatarName());
        LocalCameraOffOverlay.SetHint("已关闭摄像头", null, "cam-off");
        RemoteCameraOffOverlay.SetAvatar(RemoteAvatarName());
        RemoteCameraOffOverlay.SetHint("已关闭摄像头", null, "cam-off");
        RemoteWaitingOverlay.SetAvatar(RemoteAvatarName());
        RemoteWaitingOverlay.SetHint("未进入教室");
        RemoteLeftOverlay.SetAvatar(RemoteAvatarName());
        RemoteLeftOverlay.SetHint(RemoteLeftHintText(), "等待对方重新加入…", "end");
        RefreshShareDockTiles();
    }

    private void UpdateCameraOffOverlays()
    {
        UpdateAvatarPlaceholders();
        ApplyOverlayVisibility();
        ApplyVideoHostVisibility();
        SyncShareVideosOverlays();
    }

    private void ApplyVideoHostVisibility()
    {
        // 本端关摄像头 / 对端未进入或离开 / 对端摄像头关:只隐藏视频窗口(不折叠)
        ShowVideoHost(LocalVideoHost, !_localCameraOff);
        ShowVideoHost(RemoteVideoHost, !RemoteWaiting && !_remoteCameraOff && !_remoteLeft);
    }

    private void SyncShareVideosOverlays()
    {
        RefreshShareDockTiles();
    }

    /// <summary>共享时视频工具窗的两块画面:名称、麦克风/说话状态、视频可用性与状态文案。</summary>
    private void RefreshShareDockTiles()
    {
        var dock = _shareVideosWindow;
        // Does nothing until the share video window exists.
        if (dock is null) return;
        string remoteLabel = RemoteAvatarName();   // 参会者/主持人(主持人视角=对端)
        string localLabel = SelfAvatarName();      // 本端身份;本地静音见下方 MicOn 麦克风标

        // Mic and speaking state come only from a ClassroomMeetingEngine; with any other engine
        // the remote mic is null and speaking is false.
        var client = _engine as ClassroomMeetingEngine;
        // A uid of 0 means no current peer and gives null, meaning unknown, rather than a mic that
        // is off.
        bool? remoteMicOn = _remoteUid != 0 ? (client?.RemoteMicOn(_remoteUid)) : null;
        bool remoteSpeaking = _remoteUid != 0 && (client?.IsSpeaking(_remoteUid) ?? false);
        bool localMicOn = !LocalMicMuted;
        bool localSpeaking = client?.LocalSpeaking ?? false;
        dock.SetTiles(new MeetingVideoDockWindow.Tile[]
        {
            new() { Identity = ShareDockRemote, Name = remoteLabel, IsLocal = false,
                    MicOn = remoteMicOn, Speaking = remoteSpeaking },
            new() { Identity = ShareDockLocal, Name = localLabel, IsLocal = true,
                    MicOn = localMicOn, Speaking = localSpeaking },
        });

        // 未进房/对方离开/摄像头关 → 占位
        bool remoteHasVideo = _remoteUids.Count > 0 && !RemoteWaiting && !_remoteLeft && !_remoteCameraOff;
        dock.SetTileVideo(ShareDockRemote, hasVideo: remoteHasVideo, name: remoteLabel, standby: false, cameraOff: _remoteCameraOff);
        dock.SetTileVideo(ShareDockLocal, hasVideo: !_localCameraOff, name: localLabel, standby: false, cameraOff: _localCameraOff);

        // Status priority is waiting, then left, then camera off; when none applies, this call
        // sets no remote status.
        if (RemoteWaiting) dock.SetTileStatus(ShareDockRemote, "未进入教室");
        else if (_remoteLeft) dock.SetTileStatus(ShareDockRemote, RemoteLeftHintText());
        else if (_remoteCameraOff) dock.SetTileStatus(ShareDockRemote, "摄像头已关闭");
        if (_localCameraOff) dock.SetTileStatus(ShareDockLocal, "摄像头已关闭");
    }

    private void SyncShareVideosParticipants()
    {
        RefreshShareDockTiles();
    }

    /// <summary>
    /// Waiting requires an empty uid list and no left mark, so after a peer leaves, the left state
    /// wins even if the list empties.
    /// </summary>
    private bool RemoteWaiting => _remoteUids.Count == 0 && !_remoteLeft;

    private void ApplyOverlayVisibility()
    {
        bool waiting = RemoteWaiting;
        LocalCameraOffOverlay.Visibility = _localCameraOff ? Visibility.Visible : Visibility.Collapsed;
        RemoteWaitingOverlay.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        // The camera-off overlay yields to both the waiting and the left overlays. Waiting and
        // left never show together because RemoteWaiting requires !_remoteLeft.
        RemoteCameraOffOverlay.Visibility = _remoteCameraOff && !_remoteLeft && !waiting
            ? Visibility.Visible : Visibility.Collapsed;
        RemoteLeftOverlay.Visibility = _remoteLeft ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void ShowVideoHost(HwndHostVideoView host, bool visible)
    {
        host.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
    }

    private void OnSwitchCamera(object sender, RoutedEventArgs e)
    {
        _engine?.SwitchCamera();
    }

    private async void OnScreenShareToggled(object sender, RoutedEventArgs e)
    {
        // A click during a local share only stops it.
        if (_localSharing) { StopScreenSharing(); return; }
        // Confirmation is asked only when someone else is sharing; declining changes nothing.
        if (_remoteSharing)
        {
            var confirm = new ShareInterruptDialogWindow();
            if (!confirm.ShowConfirm(this))
            {
                NordeLixLog.D("share: 用户取消打断他人共享(不启动发送端)");
                return;
            }
            NordeLixLog.D("share: 用户确认打断他人共享");
        }
        // _sharePicking blocks a second picker while one is open and is reset in finally,
        // including after an error.
        if (_sharePicking) return;
        _sharePicking = true;
        SharePickerWindow.ShareTarget? target;
        try
        {
            target = await ShareTargetPicker.PickAsync(this);
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"share: 选择共享目标失败 {ex}");
            ErrorReporter.ReportError("share", "共享选择器打开失败", ex, "classroom",
                new Dictionary<string, string> { ["roomId"] = RoomId });
            StatusLabel.Text = $"无法打开共享选择器:{ex.Message}";
            return;
        }
        finally { _sharePicking = false; }
        // A null target means the picker was dismissed, so nothing starts.
        if (target is not null)
            StartScreenShareSender(target);
    }

    private void StartScreenShareSender(SharePickerWindow.ShareTarget? target = null)
    {
        // Records whether auto-receive was active, not paused and not left, before
        // StopReceivingForLocalShare stops it.
        _autoReceiveWanted = _autoReceiverStarted && !_participantSharePaused && !_left;
        StopReceivingForLocalShare();
        // The session id is the room id plus Unix milliseconds, e.g. room "r1" at 1700000000000
        // gives "r1-1700000000000".
        _shareSessionId = $"{RoomId}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        var config = new ScreenShareConfig(RoomId, ScreenShareRole.Sender, new WsScreenShareTransport("wss://screenshare.example"))
        {
            SessionId = _shareSessionId,
            RoomToken = RoomToken,
            Width = 2560,
            Height = 1440,
            MinFrameRate = 5,
            MaxFrameRate = 25,
            FrameRate = 5,
        };
        // A window id takes precedence over a display id; when both are 0 no target id is set and
        // the log reports the primary display.
        if (target is not null && target.WindowId != 0)
        {
            config.ShareWindowId = target.WindowId;           // 窗口:GraphicsCaptureItem<HWND>
            NordeLixLog.D($"startScreenShareSender target=窗口 id={target.WindowId} ({target.Title})");
        }
        else if (target is not null && target.DisplayId != 0)
        {
            config.ShareDisplayId = target.DisplayId;         // 显示器:GraphicsCaptureItem<HMONITOR>
            NordeLixLog.D($"startScreenShareSender target=显示器 id={target.DisplayId} ({target.Title})");
        }
        else NordeLixLog.D("startScreenShareSender target=整屏(主显示器)");
        // 已构建的 GraphicsCaptureItem 透传
        var item = target?.Item;
        // A prebuilt capture item is passed on in addition to any id.
        if (item is not null) config.ShareItem = item;
        IntPtr myHandle = new WindowInteropHelper(this).Handle;
        // The target counts as this window when its handle equals this window's handle, or when it
        // has an item, no window id, and a title exactly equal to this window's Title.
        bool shareIsSelf = (target is not null && target.WindowId != 0 && target.WindowId == myHandle)
            || (target is { WindowId: 0, Item: not null } && !string.IsNullOrEmpty(target.WindowTitle)
                && string.Equals(target.WindowTitle, Title, StringComparison.Ordinal));
        // Sharing the classroom window itself must not minimize it.
        if (shareIsSelf)
            NordeLixLog.D("startScreenShareSender: 共享目标为本窗口,跳过自动最小化");
        else
            MinimizeForShare();
        if (Role == Role.Host)
        {
            // Only a host gets the overlay; the flags tell InstallScreenOverlay whether the target
            // is a window and whether it is a window other than this one.
            if (TryGetShareFrame(target, out var frame))
                InstallScreenOverlay(frame, target is not null && target.WindowId != 0, !shareIsSelf);
            else
                NordeLixLog.D("overlay: 未找到共享目标,继续共享但不显示角标");
        }
        // The service starts after the overlay is installed; _remoteSharing is then cleared
        // because the local share takes its place.
        _screenShareService?.Start(config);
        _remoteSharing = false;
        _localSharing = true;
        ShareButton.Content = "停止共享";
        ShareLabel.Text = "停止共享";
        _screenSharing = true;
        UpdateJoinDanmakuVisibility();
    }

    private static bool TryGetShareFrame(SharePickerWindow.ShareTarget? target, out Win32.RECT frame)
    {
        // On failure the frame is the default RECT and false is returned.
        if (!ShareStageGeometry.TryTargetFrame(target, out var rect))
        {
            frame = default;
            return false;
        }
        // Converts X/Y/Width/Height to edges, e.g. (100, 50, 800, 600) becomes Left 100, Top 50,
        // Right 900, Bottom 650.
        frame = new Win32.RECT
        {
            Left = rect.X,
            Top = rect.Y,
            Right = rect.X + rect.Width,
            Bottom = rect.Y + rect.Height,
        };
        return true;
    }
}
