/*
 * Hosts a live video meeting: the constructor copies the join result into local state, wires the
 * child controls' events to the window's handlers, and attaches the video engine's output to
 * native video hosts in the member wall, the screen layer and a floating dock. Many fields are
 * mutable state shared across handlers, covering mic and camera state, sharing, zoom and pan,
 * panel tabs, end-of-meeting prompts and demand throttling. Camera views come and go through
 * attach and detach callbacks tied to host handles, and dock tiles bind only while sharing.
 * Moving, resizing or changing the state of the window or the stage repositions every floating
 * companion window.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Controls;
using BrivoDor.UI;
using BrivoDor.HwndHosting;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NordeLix;
using MediaPipeNet.Foundation;
using BrivoDor.AI;
using BrivoDor.Overlay;
using BrivoDor.Util;
using Icons = BrivoDor.UI.FluentIcon;
using Size = System.Windows.Size;

namespace BrivoDor.Meeting;

public partial class MeetingRoomWindow : Window
{
    /// <summary>
    /// Join result kept for the window's lifetime; the constructor reads mic, recording, caption,
    /// timing and role settings from it.
    /// </summary>
    private readonly MeetingApi.MeetingJoin _join;
    /// <summary>
    /// Capabilities from the join, or the meeting default when the join carries none; AutoMicOn
    /// here decides whether the mic starts on.
    /// </summary>
    private readonly RoomCapabilities _capabilities;
    private string _virtualBg;
    private readonly ObservableCollection<string> _chatView = new();
    /// <summary>
    /// Ordinal comparer, so keys match exactly and case-sensitively.
    /// </summary>
    private readonly Dictionary<string, MeetingTranscriptLineVm> _transcriptIndex =
        new(StringComparer.Ordinal);
    private readonly LocalNetworkQualityMonitor _network = new();
    private NetworkWarningWindow? _networkWarningWindow;
    private bool _networkWarningWanted;
    /// <summary>
    /// Assigned in the constructor after the controls are wired, which is why the wall's page
    /// handlers use null-conditional calls.
    /// </summary>
    private RoomMemberWall _wall = null!;
    /// <summary>
    /// Keyed by identity with an ordinal comparer, like the other identity-keyed collections here.
    /// </summary>
    private readonly Dictionary<string, long> _lastSpokeAt = new(StringComparer.Ordinal);
    private IScreenAnnotation? _annotation;
    private AnnotationOverlayWindow? _annotOverlay;
    private FloatingToolbarWindow? _annotToolbar;
    private RoomShareBarWindow? _shareBar;
    private bool _shareBarDragged;
    private MeetingShareBracketsWindow? _shareBrackets;
    private RoomShareBarWindow? _remoteShareBar;
    private LeaveChoiceDialogWindow? _leaveDialog;
    private ChatSurfaceWindow? _meetingChatWindow;
    private readonly ObservableCollection<ChatBubbleEntry> _chatBubbles = new();
    private bool _windowShare;
    private bool _captureRegion = true;
    private bool _shareWindowMissing;
    private MeetingLiveOverlayWindow? _liveOverlay;
    private MeetingShareDanmakuWindow? _shareDanmaku;
    private bool _shareDanmakuWdaWarned;
    private ShareDanmakuProbeState? _shareDanmakuProbe;
    private int _shareDanmakuProbeSession;
    private bool _annotating;
    private Int32Rect _shareFrame;
    /// <summary>
    /// A fresh 32-digit hex GUID, formatted with "N" so it has no hyphens, created once per window.
    /// </summary>
    private string _shareSessionId = Guid.NewGuid().ToString("N");
    private readonly DispatcherTimer _ticker;
    private MeetingLiveKitEngine? _engine;
    /// <summary>
    /// Starts as an empty array rather than null, so the dock's tile lookup can run before the
    /// engine reports any participants.
    /// </summary>
    private IReadOnlyList<MeetingLiveKitEngine.ParticipantInfo> _participants =
        Array.Empty<MeetingLiveKitEngine.ParticipantInfo>();
    private MeetingVideoDockWindow? _videoDock;
    /// <summary>
    /// Ordinal identity set; the hash set ignores duplicate identities.
    /// </summary>
    private readonly HashSet<string> _sharePinned = new(StringComparer.Ordinal);
    private readonly Dictionary<HwndHostVideoView, HostBinding> _memberHosts = new();
    /// <summary>
    /// Map for floating dock tiles only: TileHostReady adds bindings while sharing and
    /// TileHostReleased removes them.
    /// </summary>
    private readonly Dictionary<HwndHostVideoView, HostBinding> _dockHosts = new();
    private DispatcherTimer? _rosterTimer;
    private string _memberSignature = "";
    private MeetingApi.MeetingRolePolicy? _rolePolicy;
    private string _role = "participant";
    private bool _micOn;
    private bool _camOn;
    /// <summary>
    /// Snapshots of mic and camera state taken once in the constructor, kept apart from the live
    /// _micOn and _camOn.
    /// </summary>
    private readonly bool _micOnAtJoin;
    private readonly bool _camOnAtJoin;
    private bool? _micIntentDuringConnect;
    private bool _engineReady;
    private bool _micLocked;
    private bool _micCanSpeak = true;
    private bool _recording;
    private bool _captions = true;
    private bool _allowMultiDevice = true;
    private bool _handRaised;
    private bool _localSharing;
    private bool _sharePicking;
    private bool _minimizedForShare;
    private bool _wasMinimizedBeforeShare;
    private WindowState _windowStateBeforeShare;
    private bool _wasSharing;
    private string _activeScreenIdentity = "";
    private string _lastScreenIdentity = "";
    /// <summary>
    /// Default screen aspect of 16/9, about 1.778, with zoom 1.0 and zero pan.
    /// </summary>
    private double _screenAspect = 16.0 / 9.0;
    private double _screenZoom = 1.0;
    private double _screenPanX;
    private double _screenPanY;
    private bool _shareZoomHintShown;
    private bool _shareDragging;
    private bool _shareDragMoved;
    private int _shareDragStartX;
    private int _shareDragStartY;
    private double _shareDragPanX;
    private double _shareDragPanY;
    private long _lastShareClickMs = -1;
    private int _lastShareClickX;
    private int _lastShareClickY;
    private bool _panelOpen;
    private int _panelTab;
    private int _unreadChat;
    private int _unreadTranscript;
    private bool _danmakuOn = MeetingPrefs.DanmakuOn;
    private bool _subtitlesOn = MeetingPrefs.SubtitlesOn;
    /// <summary>
    /// Server clock minus local clock in milliseconds, set once at join; zero when the server sent
    /// no time.
    /// </summary>
    private long _serverOffsetMs;
    private long _endAt;
    private long _maxEndAt;
    private long _startedAt;
    private bool _autoEnd;
    private long _endNotifiedFor;
    private long _endPromptedFor;
    private long _endDeclinedFor;
    private bool _endDialogOpen;
    private ClassEndDialogWindow? _endDialog;
    private bool _leaving;
    private bool _fullscreen;
    private WindowStyle _prevStyle;
    private WindowState _prevState;
    private ResizeMode _prevResize;
    private bool _demandSupported = true;
    private bool _demandInFlight;
    private bool _demandRetryPending;
    private bool _connectionLost;
    private long _lastDemandAtMs;
    private long _lastPolicyAtMs;
    private long _lastBotEnsureAtMs;
    private long _lastInfoCheckAtMs;
    private string _toastText = "";
    private DispatcherTimer? _toastTimer;
    private string _localName = "";
    private long _localUserId;
    private string _lastShareDockSignature = "";
    private DispatcherTimer? _dockDiag;
    private long _lastShareHealthToastAt;

    /// <summary>
    /// Expression-bodied forwarders to named elements inside the TopBar, Stage, Dock and SidePanel
    /// controls, so the rest of the class uses flat names; each access reads the child control
    /// again.
    /// </summary>
    private TextBlock TitleText      => TopBar.TitleText;
    private TextBlock MetaText       => TopBar.MetaText;
    private Border RecordingPill     => TopBar.RecordingPill;
    private TextBlock TimerText      => TopBar.TimerText;
    private TextBlock OnlineText     => TopBar.OnlineText;
    private TextBlock ConnectionText => TopBar.ConnectionText;
    private System.Windows.Controls.Button ShareZoomResetButton => TopBar.ShareZoomResetButton;
    private TextBlock ShareZoomResetText         => TopBar.ShareZoomResetText;
    private System.Windows.Controls.Button FullscreenButton     => TopBar.FullscreenButton;
    private System.Windows.Controls.Button SettingsButton       => TopBar.SettingsButton;

    private Border StageRoot           => Stage.StageRoot;
    private ScrollViewer MemberWallScroll => Stage.MemberWallScroll;
    private Grid MemberWallHost        => Stage.MemberWallHost;
    private Grid MemberWallStack       => Stage.MemberWallStack;
    private Grid ScreenLayer           => Stage.ScreenLayer;
    private HwndHostVideoView ScreenHost => Stage.ScreenHost;
    private Border LocalShareCard      => Stage.LocalShareCard;
    private TextBlock ScreenLabel      => Stage.ScreenLabel;
    private TextBlock StageStatusText  => Stage.StageStatusText;
    private Border AsrPill             => Stage.AsrPill;
    private System.Windows.Controls.Button StageFullscreenButton => Stage.StageFullscreenButton;

    /// <summary>
    /// The dock lives inside Stage, and its buttons are reached through this property.
    /// </summary>
    private RoomDock Dock              => Stage.Dock;
    private Border ToastBar            => Stage.ToastBar;
    private TextBlock ToastText        => Stage.ToastText;
    private DockButton MicButton       => Dock.MicButton;
    private DockButton CameraButton    => Dock.CameraButton;
    private DockButton ShareButton     => Dock.ShareButton;
    private StackPanel AnnotateCell    => Dock.AnnotateCell;
    private DockButton AnnotateButton  => Dock.AnnotateButton;
    private TextBlock AnnotateLabel    => Dock.AnnotateLabel;
    private DockButton HandButton      => Dock.HandButton;
    private DockButton MessagesButton  => Dock.MessagesButton;
    private Border MessagesDot         => Dock.MessagesDot;
    private Border MessagesBadge       => Dock.MessagesBadge;
    private TextBlock MessagesBadgeText => Dock.MessagesBadgeText;
    private DockButton MoreButton      => Dock.MoreButton;
    private DockButton LeaveButton     => Dock.LeaveButton;
    private TextBlock LeaveLabel       => Dock.LeaveLabel;

    private System.Windows.Controls.Button MembersTabButton    => SidePanel.MembersTabButton;
    private System.Windows.Controls.Button TranscriptTabButton => SidePanel.TranscriptTabButton;
    private System.Windows.Controls.Button ChatTabButton       => SidePanel.ChatTabButton;
    private System.Windows.Controls.Button MuteAllButton       => SidePanel.MuteAllButton;
    private ListBox MembersList          => SidePanel.MembersList;
    private ListBox TranscriptList       => SidePanel.TranscriptList;
    private ListBox ChatList             => SidePanel.ChatList;
    private StackPanel MemberFooter      => SidePanel.MemberFooter;
    private TextBlock FooterMeetingNo    => SidePanel.FooterMeetingNo;
    private TextBlock FooterRecording    => SidePanel.FooterRecording;
    private TextBlock FooterCaptions     => SidePanel.FooterCaptions;
    private Grid ChatComposer            => SidePanel.ChatComposer;
    private TextBox ChatInput            => SidePanel.ChatInput;

    /// <summary>
    /// Routes each child-control event to the matching window handler, passing this window and a
    /// new RoutedEventArgs. Call it after InitializeComponent, because the forwarders read controls
    /// created there.
    /// </summary>
    private void WireRoomControls()
    {
        TopBar.FullscreenRequested      += () => OnFullscreenClick(this, new RoutedEventArgs());
        // Settings and More on the top bar open the same menu, both anchored on SettingsButton.
        TopBar.SettingsRequested        += () => ShowMoreMenu(SettingsButton);
        TopBar.MoreRequested            += () => ShowMoreMenu(SettingsButton);
        TopBar.ResetShareZoomRequested  += () => OnResetShareZoomClick(this, new RoutedEventArgs());

        Stage.LocalShareStopRequested += () => OnShareClick(this, new RoutedEventArgs());
        Stage.FullscreenRequested     += () => OnFullscreenClick(this, new RoutedEventArgs());
        // Null-conditional calls because _wall is assigned later in the constructor.
        Stage.WallPrevRequested       += () => _wall?.PrevPage();
        Stage.WallNextRequested       += () => _wall?.NextPage();

        Dock.MicClicked         += () => OnMicClick(this, new RoutedEventArgs());
        Dock.CameraClicked      += () => OnCameraClick(this, new RoutedEventArgs());
        Dock.ShareClicked       += () => OnShareClick(this, new RoutedEventArgs());
        Dock.AnnotateClicked    += () => OnAnnotateClick(this, new RoutedEventArgs());
        Dock.HandClicked        += () => OnHandClick(this, new RoutedEventArgs());
        Dock.MessagesClicked    += () => OnMessagesClick(this, new RoutedEventArgs());
        Dock.MoreClicked        += () => ShowMoreMenu(MoreButton);
        Dock.LeaveClicked       += () => OnLeaveClick(this, new RoutedEventArgs());

        SidePanel.CloseClicked         += () => OnClosePanelClick(this, new RoutedEventArgs());
        SidePanel.TabClicked           += ShowPanelTab;
        SidePanel.MuteAllClicked       += () => OnMuteAllClick(this, new RoutedEventArgs());
        SidePanel.CopyMeetingNoClicked += () => OnCopyMeetingNoClick(this, new RoutedEventArgs());
        SidePanel.InviteClicked        += () => OnInviteClick(this, new RoutedEventArgs());
        // The send button and Enter in the input both go to SendChat.
        SidePanel.SendChatClicked      += SendChat;
        SidePanel.ChatInputEnter       += SendChat;
    }

    public MeetingRoomWindow(MeetingApi.MeetingJoin join, string virtualBg = "off",
        bool micOn = false, bool camOn = false)
    {
        // Initialize components before wiring, because WireRoomControls dereferences named child
        // elements.
        InitializeComponent();
        WireRoomControls();
        _join = join;
        // A join with no capabilities falls back to the meeting defaults.
        _capabilities = join.Capabilities ?? RoomCapabilities.Meeting;
        _virtualBg = VirtualBackgroundPrefs.Normalize(virtualBg);
        // The mic turns on by itself only when capabilities allow auto-on and the mic is either
        // unlocked or the user may speak. For example, locked with no speak right gives false. An
        // explicit micOn argument still sets _micOn through the OR below.
        var micAutoOn = _capabilities.AutoMicOn
            && (!join.MicLocked || join.MicCanSpeak);
        _micOn = micOn || micAutoOn;
        _camOn = camOn;
        _micOnAtJoin = _micOn;
        _camOnAtJoin = camOn;
        _localName = join.Name;
        _localUserId = join.UserId;
        _rolePolicy = join.RolePolicy;
        // 服务端给了 room 却不是会议时记一笔日志;角色回落到旧字段。
        if (join.Room is { IsMeeting: false } badRoom)
            NordeLix.NordeLixLog.D($"meeting room: room.kind={badRoom.Kind} 不是会议,角色回落旧字段");
        // Takes the room's role only when the room is a meeting and the role is known; otherwise
        // it uses the policy's SelfRole, and without a policy, join.Role.
        _role = join.Room is { IsMeeting: true } room && RoomContext.IsKnownRole(room.Role)
            ? room.Role
            : join.RolePolicy?.SelfRole ?? join.Role;
        _micLocked = join.MicLocked;
        _micCanSpeak = join.MicCanSpeak;
        _recording = join.Recording;
        _captions = join.Captions;
        _allowMultiDevice = join.AllowMultiDevice;
        _startedAt = join.Meeting.StartedAt;
        _endAt = join.Meeting.EndAt;
        _maxEndAt = join.Meeting.MaxEndAt;
        _autoEnd = join.Meeting.AutoEnd;
        // ServerTime is in seconds and is scaled to milliseconds. For example, server 1,000,000 s
        // (1,000,000,000 ms) against a local 999,998,000 ms gives an offset of +2000 ms.
        _serverOffsetMs = join.Meeting.ServerTime > 0
            ? join.Meeting.ServerTime * 1000 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            : 0;

        // A blank or whitespace title falls back to a fixed default, and the top bar shows the
        // same text.
        Title = string.IsNullOrWhiteSpace(join.Meeting.Title) ? "会议" : join.Meeting.Title;
        TitleText.Text = Title;
        MetaText.Text = "会议号 " + MeetingLink.FormatRoomNo(join.Meeting.DisplayNo);
        // Chat strings shown in the list come from _chatView.
        ChatList.ItemsSource = _chatView;

        // 成员列表滚动时重新裁剪视频 host 的可见区域。
        MembersList.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => UpdateMemberHostClipping()));

        // One-second ticker at Normal priority; the constructor only creates it and hooks OnTick,
        // without starting it.
        _ticker = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
        _ticker.Tick += (_, _) => OnTick();

        // 全屏时按 Esc 退出,挂在 Preview 隧道上,不依赖键盘焦点在哪个控件。
        PreviewKeyDown += (_, e) =>
        {
            // Esc acts only in fullscreen. Marking it handled stops it reaching other controls.
            if (e.Key == Key.Escape && _fullscreen)
            {
                OnFullscreenClick(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };

        // When the screen host loads, the engine's screen output is bound to its handle again, but
        // only if a remote screen identity is active and an engine exists.
        ScreenHost.Loaded += (_, _) =>
        {
            if (_activeScreenIdentity.Length == 0 || _engine == null) return;
            _engine.SetupScreenView(ScreenHost.Handle);
        };
        // Each resize of the screen host reapplies the current zoom and pan to the new size.
        ScreenHost.SizeChanged += (_, _) =>
        {
            ReapplyShareZoom();
        };
        PreviewMouseWheel += OnWindowPreviewMouseWheel;
        // Resizing the screen layer refits the host inside it.
        ScreenLayer.SizeChanged += (_, _) => FitScreenHost();
        // The wall passes identity, a local flag and a native handle. Nothing happens without an
        // engine or with a zero handle; local views go through the local-view calls and remote
        // ones through camera-view calls keyed by identity.
        _wall = new RoomMemberWall(MemberWallScroll, MemberWallStack)
        {
            AttachVideo = (identity, local, hwnd) =>
            {
                if (_engine == null || hwnd == IntPtr.Zero) return;
                if (local) _engine.SetupLocalView(hwnd, true);
                else _engine.SetupCameraView(identity, hwnd, true);
            },
            DetachVideo = (identity, local, hwnd) =>
            {
                if (_engine == null || hwnd == IntPtr.Zero) return;
                if (local) _engine.TeardownLocalView(hwnd);
                else _engine.TeardownCameraView(identity, hwnd);
            },
            // 翻页栏占一条带，返回它的高度让卡片容器让位。
            PagerSync = (page, pageCount, compact) =>
            {
                Stage.SetWallPage(page, pageCount, compact);
                return Stage.WallPagerReserve;
            },
        };
        // A page change rebuilds at once, bypassing any deferral.
        _wall.PageChanged += () => RebuildMemberWall(force: true);
        // A window move, resize or state change repositions the live overlay, share dock, remote
        // share bar, chat window and network warning, so these windows follow the meeting window.
        LocationChanged += (_, _) =>
        {
            UpdateLiveOverlayPosition();
            RepositionShareDock();
            RepositionRemoteShareBar();
            PositionMeetingChatWindow();
            PositionNetworkWarningWindow();
        };
        SizeChanged += (_, _) =>
        {
            UpdateLiveOverlayPosition();
            RepositionShareDock();
            RepositionRemoteShareBar();
            PositionMeetingChatWindow();
            PositionNetworkWarningWindow();
        };
        StageRoot.SizeChanged += (_, _) =>
        {
            UpdateLiveOverlayPosition();
            RepositionShareDock();
            RepositionRemoteShareBar();
            PositionMeetingChatWindow();
            PositionNetworkWarningWindow();
            // Stage resizes also rebuild the wall, but only when it is visible, and they keep
            // deferral so frequent resizes can be coalesced.
            if (MemberWallScroll.Visibility == Visibility.Visible) RebuildMemberWall(force: false);
        };
        StateChanged += (_, _) =>
        {
            UpdateLiveOverlayPosition();
            // State changes also refresh overlay visibility and rerun the network warning logic
            // instead of only repositioning it.
            UpdateLiveOverlayVisibility();
            RepositionShareDock();
            RepositionRemoteShareBar();
            PositionMeetingChatWindow();
            UpdateNetworkWarningOverlay();
        };

        // The dock is created before the first UpdateControls and UpdateScreenLayer so those calls
        // see it.
        EnsureVideoDock();
        UpdateControls();
        UpdateScreenLayer();
    }

    /// <summary>
    /// Creates the floating video dock once and subscribes to its events; later calls return while
    /// a dock exists. After the dock closes, the field is cleared and the next call builds a new
    /// one.
    /// </summary>
    private void EnsureVideoDock()
    {
        if (_videoDock != null) return;
        var dock = new MeetingVideoDockWindow(RoomShareDockKind.Meeting);
        _videoDock = dock;
        // ReferenceEquals keeps a late Closed event from an old dock from clearing a newer one.
        dock.Closed += (_, _) => { if (ReferenceEquals(_videoDock, dock)) _videoDock = null; };
        // Toggling collapse re-syncs the dock hosts, rebuilds the member list, refreshes controls,
        // reports visibility and repositions the share dock, in that order.
        _videoDock.CollapsedChanged += () =>
        {
            SyncDockHosts();
            // 展开后视频 host 要等布局完成才就绪,按 Loaded 优先级再补挂一次
            if (_videoDock is { Collapsed: false })
            {
                Dispatcher.BeginInvoke(SyncDockHosts, DispatcherPriority.Loaded);
                StartDockDiag();
            }
            RebuildMembers();
            UpdateControls();
            ReportVisibilitySoon();
            RepositionShareDock();
        };
        _videoDock.TileClicked += identity =>
        {
            // 只有点本端自己的小卡才提示，其它参与者的小卡点击不响应。
            var self = _participants.FirstOrDefault(x =>
                string.Equals(x.Identity, identity, StringComparison.Ordinal));
            if (self is not { IsLocal: true }) return;
            Toast("这是你的本端预览");
        };
        // 共享进行中才把浮窗小卡挂到引擎上
        _videoDock.TileHostReady += (identity, host) =>
        {
            // With no engine, LocalIdentity is null, so the local flag comes out false.
            if (IsSharing) AttachCameraHost(host, identity,
                identity == _engine?.LocalIdentity, _dockHosts, true);
        };
        // Release detaches whether or not sharing is active, so a binding added during a share is
        // removed even after the share ends.
        _videoDock.TileHostReleased += (_, host) => DetachCameraHost(host, _dockHosts);
    }
}
