/*
 * Lays out the classroom window's shell and keeps its paged member wall in step with call state.
 * WireClassroomShell puts the top bar, stage and side panel in classroom mode and creates the
 * RoomMemberWall. It routes the bar, dock and panel events to the window's click handlers. Tile
 * video window handles go through the wall's attach and detach callbacks to
 * ClassroomMeetingEngine. Resizes, page turns and speaking changes call RebuildMemberWall, which
 * lists the local member first and then the remote uids, and passes them to the wall.
 * OnSpeakingStateChanged stamps last-spoke times in _lastSpokeAt, drops stale keys, and then
 * refreshes the mic glow, the wall and the share video tiles.
 */
using FlyleafLib;
using NordeLix;
using BrivoDor.Bridges;
using BrivoDor.Hosting;
using BrivoDor.Meeting;
using BrivoDor.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BrivoDor;

/// <summary>
/// 课堂互动界面。
/// </summary>
public partial class ClassroomWindow : Window, INordeLixEngineDelegate, IScreenShareDelegate, IScreenAnnotationDelegate
{
    // ── 工作台外壳 ──
    private RoomMemberWall? _wall;
    /// <summary>
    /// Not built here: WireClassroomShell takes this from Stage.Dock.DockPanel, and ControlBar from
    /// Stage.Dock.CellPanel.
    /// </summary>
    private Border ControlBarDock;
    private StackPanel ControlBar;

    // ── 状态 ──
    protected readonly string RoomId;
    protected readonly uint Uid;
    /// <summary>
    /// Unlike the identity fields around it, this is not readonly. RebuildMemberWall and
    /// RemoteShareUiActive read it on every call, so a changed role shows up on the next rebuild.
    /// </summary>
    protected Role Role;
    protected readonly string RoomToken;
    protected readonly string RoomName;
    /// <summary>登录会话 id。</summary>
    private readonly string _loginSessionId;
    /// <summary>房间能力快照；底栏入口据此裁剪。</summary>
    private readonly RoomCapabilities _capabilities;
    /// <summary>房间记录。</summary>
    private readonly RoomContext _room;
    private readonly RoomFeatures _features;
    private readonly string _conferenceNo;
    private readonly string _hostName;
    private readonly string _participantName;
    private readonly string _participantId = "";
    private readonly bool _ratingCanRate;
    private readonly string _lessonId;
    private readonly long _classStartAt;
    private readonly long _classEndScheduledAt;
    private readonly int _recordWidth;
    private readonly int _recordHeight;
    private readonly int _frameRate;
    private readonly int _interactiveWidth;
    private readonly int _interactiveHeight;
    private readonly int _interactiveFrameRate;
    private INordeLixEngine? _engine;            // 课堂引擎
    private JoinOptions? _joinOptions;
    private bool _isJoined;          // 已加入 RTC 房间
    /// <summary>上课期间是否持有不熄屏申请。</summary>
    private bool _callAwakeHeld;
    private uint _localUid;
    private bool _left;
    private bool _kickPromptShown;
    private bool _ratingPromptShown;
    private DispatcherTimer? _heartbeatTimer;
    private int _heartbeatInFlight;
    private const int HeartbeatIntervalSeconds = 5;
    private DateTime _joinAtUtc;
    private DateTime _lastElapsedTickUtc;
    private bool _networkConnected;
    private long _classEndAt;
    private long _joinDeadline;
    private const int AwayReentryWarnSeconds = 120;
    private LeaveChoiceDialogWindow? _leaveChoiceDialog;
    // ── 临近下课 / 下课提示 ──
    private long _classEndPromptedFor;   // 已弹过「临近下课」通知的结束时间
    private long _classEndNotifiedFor;
    private long _classEndDeclinedFor;
    private long _classEndMaxAt;
    private bool _classEndAutoEnd;
    private DispatcherTimer? _classEndNoticeTimer;
    private string? _statusBeforeNotice;                       // 提示期间暂存的原状态文本
    private ClassEndDialogWindow? _classEndDialog;
    private bool _classExtendInFlight;
    /// <summary>
    /// These two are in seconds and ClassExtendMinutes is in minutes. 600 s is ten minutes, 180 s
    /// is three minutes, and an extension of 10 minutes equals the 600 s countdown.
    /// </summary>
    private const int ClassEndCountdownSeconds = 600;
    private const int ClassEndPromptSeconds = 180;
    private const int ClassExtendMinutes = 10;
    // ── 屏幕共享状态 ──
    private IScreenShare? _screenShareService;
    private ScreenShareView? _remoteScreenView;
    private double _remoteSharePanX;
    private double _remoteSharePanY;
    private bool _remoteShareDragging;
    private System.Windows.Point _remoteShareDragStart;
    private double _remoteShareDragPanX;
    private double _remoteShareDragPanY;
    private bool _screenSharing;     // 本地推屏中
    private bool _localSharing;
    private Meeting.MeetingLiveOverlayWindow? _joinDanmaku;
    private bool _sharePicking;
    private bool _remoteSharing;     // 远端正在推屏
    private bool _autoReceiveWanted;
    private ShareAudioPlayer? _shareAudioPlayer;
    private bool _autoReceiverStarted;
    private bool _participantSharePaused;
    /// <summary>
    /// Starts true, so the participant video group begins in its collapsed state.
    /// </summary>
    private bool _participantVideosCollapsed = true;
    private bool _participantVideosUserMoved;
    private bool _participantVideosDragging;
    private bool _participantVideosDragMoved;
    private System.Windows.Point _participantVideosDragStartMouse;
    private System.Windows.Point _participantVideosDragStartAnchor;
    private System.Windows.Point? _participantVideosAnchor;
    private bool _participantShareFullscreen;
    private bool _interactiveVideoOff;
    private bool _shareFsChangedWindowState;
    private WindowStyle _shareFsPrevStyle;
    private ResizeMode _shareFsPrevResizeMode;
    private WindowState _shareFsPrevState;
    private DispatcherTimer? _resumeWatchTimer;
    private string? _shareSessionId;
    private string? _shareReceiveProblem;

    // ── 批注状态 ──
    private IScreenAnnotation? _annotationService;
    private AnnotationOverlay? _annotationOverlay;
    private bool _annotating;
    private bool _annotationSuspendedForDialog;

    private bool _participantAnnotAllowed;

    private bool _allowParticipantAnnotMenu = true;
    private bool _participantAnnotationJoined;
    private bool _annotationServiceStarted;
    private bool _endingClass;

    // ── 悬浮窗体 ──
    private AnnotationOverlayWindow? _overlayWindow;
    private FloatingToolbarWindow? _toolbarWindow;
    private Meeting.MeetingVideoDockWindow? _shareVideosWindow;

    /// <summary>
    /// Tile id of the local member on the member wall and its key in _lastSpokeAt. Remote keys are
    /// uid strings, and OnSpeakingStateChanged never prunes this key.
    /// </summary>
    private const string ShareDockLocal = "local";
    private const string ShareDockRemote = "remote";

    private bool _shareVideosCollapsed;

    private int _shareVideoBindRetries;
    private RoomShareBarWindow? _shareControlBarWindow;
    private ClassInfoHudWindow? _classInfoHudWindow;
    private NetworkWarningWindow? _networkWarningWindow;
    private ClassOfflineDialogWindow? _classOfflineDialog;
    private SettingsWindow? _settingsWindow;
    private string? _selectedRecordingDeviceId;
    private string? _selectedPlaybackDeviceId;
    private readonly string _shortCode;
    private bool _overlayVisible;
    private bool _sharedWindowMissing;
    private bool _shareControlUserMoved;
    private System.Windows.Point _shareControlDragOffset;

    /// <summary>第一个远端成员 uid。</summary>
    private uint _remoteUid;
    private int _onlineParticipantCount;
    private bool _onlineParticipantsBreathing;
    private Int32Rect? _lastShareFrame;
    private bool _minimizedForShare;
    private WindowState _windowStateBeforeShare;

    // ── LiveKit 音视频 ──
    private readonly LiveKitClassroomInfo _livekit;

    // ── 消息 / 成员抽屉 ──
    private bool _chatPanelVisible;     // 消息抽屉/成员抽屉共用的展开状态
    private bool _chatUnread;            // 有未看的新消息
    private bool _handRaised;            // 本端举手状态
    private bool _remoteHandRaised;
    private bool _remoteCameraOff;       // 对端摄像头关闭
    private bool _remoteLeft;            // 对端已离开
    private ChatSurfaceWindow? _chatPanelWindow;
    private bool _chatPanelShareDetached;

    /// <summary>
    /// 右侧抽屉的当前页签（消息 / 成员）。`_chatPanelVisible` 只管抽屉开没开，
    /// 这里才是开着时在显示哪一页。
    /// </summary>
    private PanelTab _panelTab = PanelTab.Messages;

    /// <summary>抽屉是否被用户手动拖动过。</summary>
    private bool _chatPanelUserMoved;

    /// <summary>
    /// 抽屉的手动偏移量。
    /// <c>null</c> = 没拖过。
    /// </summary>
    private System.Windows.Point? _chatPanelDragOffset;

    // ── 全屏 ──

    private bool _fullscreen;
    private WindowStyle _prevWindowStyle;
    private ResizeMode _prevResizeMode;

    private bool _wasMinimizedBeforeShare;

    // ── 视频绑定 ──

    private bool _videoBindingHooked;
    private int _videoBindAttempts;
    private bool _localVideoBound;
    private bool _remoteVideoBound;
    private DispatcherTimer? _remoteBindRetry;
    private int _remoteBindRetryCount;
    private uint _remoteBindRetryUid; // 重试对象；跟 _remoteUid 比对防旧重试覆盖
    private Func<nint>? _remoteBindRetryProvider;


    // ── 顶栏 / 底栏元素别名 ──
    private TextBlock ClassTitleLabel => TopBar.ClassTitleLabel;
    /// <summary>
    /// These aliases read through TopBar and Stage.Dock on each access, so they work only after
    /// those controls are assigned.
    /// </summary>
    private TextBlock ClassPillLabel => TopBar.ClassPillLabel;
    private TextBlock StatusLabel => TopBar.StatusLabel;
    private TextBlock TimerLabel => TopBar.TimerLabel;
    private TextBlock ClassCountdownLabel => TopBar.ClassCountdownLabel;
    private StackPanel OnlineParticipantsCell => TopBar.OnlineParticipantsCell;
    private InClassIcon OnlineParticipantsIcon => TopBar.OnlineParticipantsIcon;
    private TextBlock OnlineParticipantsLabel => TopBar.OnlineParticipantsLabel;
    private TextBlock OnlineParticipantsCount => TopBar.OnlineParticipantsCount;
    private TextBlock OnlineParticipantsSuffix => TopBar.OnlineParticipantsSuffix;
    private TextBlock NetworkLabel => TopBar.NetworkLabel;
    private Button FullscreenButton => TopBar.ClassFullscreenButton;
    private Border StageRoot => Stage.StageRoot;
    /// <summary>
    /// Its Content text also stands for mic state. LocalMicMuted treats any content other than
    /// "静音麦克风", including null or a non-string, as muted.
    /// </summary>
    private DockButton MicButton => Stage.Dock.MicButton;
    private DockButton CameraButton => Stage.Dock.CameraButton;
    private StackPanel ShareCell => Stage.Dock.ShareCell;
    private DockButton ShareButton => Stage.Dock.ShareButton;
    private TextBlock ShareLabel => Stage.Dock.ShareLabel;
    private DockButton AnnotationButton => Stage.Dock.AnnotateButton;
    private DockButton ChatButton => Stage.Dock.MessagesButton;
    private Ellipse ChatPanelDot => Stage.Dock.MessagesPanelDot;
    private Ellipse ChatUnreadDot => Stage.Dock.ChatUnreadDot;
    private StackPanel HandCell => Stage.Dock.HandCell;
    private DockButton HandButton => Stage.Dock.HandButton;
    private Ellipse HandUnreadDot => Stage.Dock.HandUnreadDot;
    private DockButton MembersButton => Stage.Dock.MembersButton;
    private Ellipse MembersPanelDot => Stage.Dock.MembersPanelDot;
    private StackPanel MoreCell => Stage.Dock.MoreCell;
    private DockButton MoreButton => Stage.Dock.MoreButton;
    private DockButton LeaveButton => Stage.Dock.LeaveButton;
    private TextBlock LeaveLabel => Stage.Dock.LeaveLabel;

    /// <summary>
    /// Call order matters here. The wall must exist and the wall scroller must be shown before the
    /// forced first RebuildMemberWall, because that method returns early in either case. Event
    /// handlers are hooked last, each forwarding to the matching click handler with this and a new
    /// RoutedEventArgs.
    /// </summary>
    private void WireClassroomShell()
    {
        TopBar.Mode = RoomShellMode.Classroom;
        Stage.Mode = RoomShellMode.Classroom;
        SidePanel.Mode = RoomShellMode.Classroom;
        _wall = new RoomMemberWall(Stage.WallScroll, Stage.WallStack)
        {
            AttachVideo = (id, local, hwnd) =>
            {
                // A handle is ignored unless the engine is a ClassroomMeetingEngine and the handle
                // is non-zero. A remote id must parse as uint: id "1234" becomes
                // AddRemoteVideoHost(hwnd, 1234), and a non-numeric id is dropped without notice.
                if (_engine is not ClassroomMeetingEngine c || hwnd == IntPtr.Zero) return;
                if (local) c.AddLocalVideoHost(hwnd);
                else if (uint.TryParse(id, out var u)) c.AddRemoteVideoHost(hwnd, u);
            },
            DetachVideo = (id, local, hwnd) =>
            {
                // Uses the same rules as AttachVideo, so a handle is removed through the same
                // local or remote branch that added it.
                if (_engine is not ClassroomMeetingEngine c || hwnd == IntPtr.Zero) return;
                if (local) c.RemoveLocalVideoHost(hwnd);
                else if (uint.TryParse(id, out var u)) c.RemoveRemoteVideoHost(hwnd, u);
            },
            PagerSync = (page, pageCount, compact) =>
            {
                // The stage pager is updated first, and Stage.WallPagerReserve is read afterwards
                // and returned to the wall.
                Stage.SetWallPage(page, pageCount, compact);
                return Stage.WallPagerReserve;
            },
        };
        // A page turn forces a rebuild, so the new page gets its items even when Apply might
        // otherwise skip an unforced one.
        _wall.PageChanged += () => RebuildMemberWall(force: true);
        Stage.Dock.ApplyClassCapabilities(_capabilities, _features);
        ControlBarDock = Stage.Dock.DockPanel;
        ControlBar = Stage.Dock.CellPanel;
        // Applied now and again when the dock raises Loaded, so the role styling is set both at
        // wiring time and once the dock has loaded.
        ApplyRoleChrome();
        Stage.Dock.Loaded += (_, _) => ApplyRoleChrome();
        Stage.Dock.SetVirtualBg(_virtualBg);

        // Stage resizes do an unforced rebuild; whether the tiles really change is left to
        // _wall.Apply.
        Stage.SizeChanged += (_, _) => RebuildMemberWall();
        ContentGrid.SizeChanged += (_, _) =>
        {
            // With no remote-share view active, a content resize only re-lays the wall. During a
            // share, the floating participant videos are re-laid instead, and they are clamped
            // only if the user has moved them.
            if (!RemoteShareUiActive)
            {
                RebuildMemberWall();
                return;
            }

            OnParticipantVideosHostAreaChanged();
            if (_participantVideosUserMoved)
                ClampParticipantVideosFloatingPosition();
        };

        // ClassStageStaging 中的首个子元素移交给舞台。
        if (ClassStageStaging.Children.Count > 0)
        {
            // Removed from the staging grid before assignment, because a WPF element can have only
            // one parent and must leave the old one first.
            var anim = ClassStageStaging.Children[0];
            ClassStageStaging.Children.Remove(anim);
            Stage.ExtraContent = anim;
        }

        // RebuildMemberWall does nothing unless Stage.WallScroll is visible, so the wall is shown
        // before this forced first build.
        Stage.ShowMemberWall();
        RebuildMemberWall(force: true);

        TopBar.FullscreenRequested += () => OnFullscreenClick(this, new RoutedEventArgs());
        TopBar.SettingsRequested += () => OnSettingsClick(this, new RoutedEventArgs());

        Stage.Dock.MicClicked += () => OnMicToggled(this, new RoutedEventArgs());
        Stage.Dock.CameraClicked += () => OnCameraToggled(this, new RoutedEventArgs());
        Stage.Dock.ShareClicked += () => OnScreenShareToggled(this, new RoutedEventArgs());
        Stage.Dock.AnnotateClicked += () => OnAnnotationToggled(this, new RoutedEventArgs());
        Stage.Dock.MessagesClicked += () => OnChatClick(this, new RoutedEventArgs());
        Stage.Dock.HandClicked += () => OnHandToggled(this, new RoutedEventArgs());
        // Both the members button and the members request from the dock go to the same handler.
        Stage.Dock.MembersClicked += () => OnMembersClick(this, new RoutedEventArgs());
        Stage.Dock.MembersRequested += () => OnMembersClick(this, new RoutedEventArgs());
        Stage.Dock.AllowAnnotationRequested += ToggleAllowAnnotationFromMenu;
        Stage.Dock.LeaveClicked += () => OnLeaveClick(this, new RoutedEventArgs());
        Stage.Dock.SettingsRequested += () => OnSettingsClick(this, new RoutedEventArgs());
        Stage.Dock.VirtualBgPicked += ApplyVirtualBackground;
        Stage.Dock.InviteRequested += () => OnMoreInvite(this, new RoutedEventArgs());
        Stage.Dock.SwitchCameraRequested += () => OnMoreSwitchCamera(this, new RoutedEventArgs());

        Stage.WallPrevRequested += () => _wall?.PrevPage();
        Stage.WallNextRequested += () => _wall?.NextPage();

        SidePanel.CloseClicked += () => SetChatPanelVisible(false);
        // Tab index 0 selects Messages and any other index selects Members. A button is lit only
        // when the panel is open on its tab; for example, clicking tab 1 with the panel closed
        // sets Members and leaves both buttons unlit.
        SidePanel.TabClicked += tab =>
        {
            _panelTab = tab == 0 ? PanelTab.Messages : PanelTab.Members;
            SetChatButtonState(_chatPanelVisible && _panelTab == PanelTab.Messages);
            SetMembersButtonState(_chatPanelVisible && _panelTab == PanelTab.Members);
        };
        // The send button and Enter in the input both go to SendChatInput.
        SidePanel.SendChatClicked += SendChatInput;
        SidePanel.ChatInputEnter += SendChatInput;
    }

    // ── 房间成员墙 ──

    private void RebuildMemberWall(bool force = false)
    {
        // No work is done before the wall exists or while the wall scroller is hidden, so updates
        // made in that time appear only on a later rebuild.
        if (_wall == null) return;
        if (Stage.WallScroll.Visibility != Visibility.Visible) return;
        var items = new List<MemberWallItem>(1 + _remoteUids.Count);
        // May be null. The local speaking flag then falls back to false, and remote speaking and
        // mic state become false and null.
        var c = _engine as ClassroomMeetingEngine;

        // 本端：优先显示姓名；无姓名时退回为角色名
        var localName = SelfRealName();
        // An empty real name falls back to the role label.
        if (localName.Length == 0) localName = RoleLabel(Role);
        // A muted local member is never shown as speaking, even if the engine reports local
        // speech.
        bool muted = LocalMicMuted;
        items.Add(new MemberWallItem
        {
            Id = ShareDockLocal,
            Name = localName,
            IsLocal = true,
            IsHost = Role == Role.Host,
            IsAdmin = false,
            LastSpokeAtMs = _lastSpokeAt.TryGetValue(ShareDockLocal, out var lt) ? lt : 0,
            MicMuted = muted,
            Hand = _handRaised,
            Speaking = !muted && (c?.LocalSpeaking ?? false),
            HasVideo = !_localCameraOff
        });

        // 远端成员
        foreach (var uid in _remoteUids.OrderBy(u => u == _remoteUid ? 0 : 1).ThenBy(u => u))
        {
            // Remote tiles are ordered with _remoteUid first and the rest by ascending uid. For
            // example, with _remoteUid 7 and uids {3, 7, 9}, the order is 7, 3, 9. Names are
            // trimmed, and a missing or blank name shows the uid text.
            var name = _remoteNames.TryGetValue(uid, out var s) ? s.Trim() : "";
            if (name.Length == 0) name = uid.ToString();
            // A null mic result means unknown and passes through as a null MicMuted. A value is
            // inverted, so a mic that is on gives MicMuted false.
            var mic = c?.RemoteMicOn(uid);
            // Only the _remoteUid member can show a raised hand, since a single _remoteHandRaised
            // flag is kept. A uid missing from _remoteCameraOn counts as camera off.
            var item = new MemberWallItem
            {
                Id = uid.ToString(),
                Name = name,
                IsHost = _remoteRoles.TryGetValue(uid, out var rrole) && rrole == Role.Host,
                IsAdmin = false,
                LastSpokeAtMs = _lastSpokeAt.TryGetValue(uid.ToString(), out var rt) ? rt : 0,
                MicMuted = mic.HasValue ? !mic.Value : null,
                Hand = uid == _remoteUid && _remoteHandRaised,
                Speaking = c?.IsSpeaking(uid) ?? false,
                HasVideo = _remoteCameraOn.TryGetValue(uid, out var on) && on
            };
            items.Add(item);
        }

        // The force flag is passed through, so an unforced call can still be ignored by the wall.
        _wall.Apply(items, force);
    }

    /// <summary>
    /// Derived from the mic button's text, not from the engine, so it is only as current as that
    /// button's content.
    /// </summary>
    private bool LocalMicMuted => (MicButton.Content as string) != "静音麦克风";

    /// <summary>说话状态变化：记下最后发言时间并刷新发言相关显示。</summary>
    private void OnSpeakingStateChanged()
    {
        // Without a ClassroomMeetingEngine, nothing is stamped or refreshed.
        var c = _engine as ClassroomMeetingEngine;
        if (c == null) return;
        // Unix milliseconds. Every member speaking in this change gets the same stamp.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The local stamp is written only when the local member speaks with the mic unmuted,
        // matching the wall's speaking rule.
        if (c.LocalSpeaking && !LocalMicMuted) _lastSpokeAt[ShareDockLocal] = now;
        foreach (var uid in _remoteUids)
            if (c.IsSpeaking(uid)) _lastSpokeAt[uid.ToString()] = now;
        // Drops every key except "local" that is not a current remote uid, including keys that are
        // not numbers. For example, after uid 9 leaves, "9" is removed, so the map only holds
        // present members.
        foreach (var k in _lastSpokeAt.Keys
                     .Where(k => k != ShareDockLocal && (!uint.TryParse(k, out var u) || !_remoteUids.Contains(u)))
                     .ToList()) _lastSpokeAt.Remove(k);
        // The mic glow, the wall and the share tiles are refreshed in this order, after
        // _lastSpokeAt is up to date.
        ApplySpeakingVisuals();
        RebuildMemberWall();
        SyncShareVideoPanelsMic();
    }

    /// <summary>
    /// 本端麦克风说话光效：主底栏与共享控制条。
    /// </summary>
    private void ApplySpeakingVisuals()
    {
        // 上课中的本端麦克风
        bool speaking = !LocalMicMuted && (_engine as ClassroomMeetingEngine)?.LocalSpeaking == true;
        MicButton.SetMicSpeaking(speaking);                    // 主底栏
        _shareControlBarWindow?.SetMicSpeaking(speaking);      // 共享控制条
    }

    /// <summary>
    /// 共享视频条目与视频区远端麦克风角标同步。
    /// </summary>
    private void SyncShareVideoPanelsMic()
    {
        var c = _engine as ClassroomMeetingEngine;
        if (c == null) return;

        var remoteUid = _remoteUid;
        // A _remoteUid of 0 counts as no remote member: the mic state is null and speaking is
        // false.
        var remoteMic = remoteUid != 0 ? c.RemoteMicOn(remoteUid) : null;
        var remoteSpeaking = remoteUid != 0 && c.IsSpeaking(remoteUid);
        // The share dock tiles are refreshed before the video-area mic badge is set from the
        // values read above.
        RefreshShareDockTiles();
        ParticipantVideosMic.Set(remoteMic, remoteSpeaking);
    }

    /// <summary>
    /// For a non-participant, true while a remote member shares. For a participant, true while
    /// sharing locally or while the share is paused. For example, a paused participant share keeps
    /// the ContentGrid resize handler on the floating-video path.
    /// </summary>
    private bool RemoteShareUiActive =>
        Role != Role.Participant ? _remoteSharing : _screenSharing || _participantSharePaused;
}
