/*
 * Hosts the classroom window: the constructor stores the join parameters, builds the role-specific
 * chrome and then either creates the live engine or, in UI preview mode, only the screen-share
 * service. Joining is deferred to the Loaded event, which binds local video and calls Join only
 * when an engine exists. Engine setup needs LiveKit credentials and also wires the screen-share
 * service, an optional annotation relay and a background refresh task that runs on the thread pool
 * and hands its results back through the Dispatcher. The settings and More menu paths share one
 * flow for virtual backgrounds: normalize the id, persist it, apply it to the engine, then sync
 * every surface that shows it. Floating panels such as chat and settings are created lazily,
 * reused, and repositioned whenever the window moves, resizes or changes state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ImageSharp = SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>;
using ColorMath = System.Windows.Media.Color;
using NordeLix;
using BrivoDor.Meeting.Mapping;
using BrivoDor.Meeting.Server;
using BrivoDor.Meeting.Video;
using BrivoDor.UI;
using static BrivoDor.ScreenShare.ScreenShareDiag;
using static BrivoDor.UI.WpfColors;

namespace BrivoDor;

public partial class ClassroomWindow : Window, INordeLixEngineDelegate, IScreenShareDelegate, IScreenAnnotationDelegate
{
    /// <summary>
    /// Fires once per second into OnElapsedTick, which the constructor subscribes; the timer is
    /// only started elsewhere.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
    private readonly LocalNetworkQualityMonitor _networkMonitor = new();
    /// <summary>
    /// Drives OnNetworkQualityTick once per second; it is separate from the elapsed timer so each
    /// can be stopped on its own.
    /// </summary>
    private readonly DispatcherTimer _networkTimer = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Uses an ordinal comparer so identity keys match exactly, character by character, with no
    /// culture rules.
    /// </summary>
    private readonly Dictionary<string, long> _lastSpokeAt = new(StringComparer.Ordinal);
    private double _remoteShareZoom = 1.0;
    /// <summary>
    /// Seeded from saved meeting preferences when the window is constructed, so later preference
    /// changes made outside this window are not picked up.
    /// </summary>
    private bool _danmakuOn = Meeting.MeetingPrefs.DanmakuOn;
    private readonly Dictionary<string, HwndHostVideoView> _shareDockHosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts from the saved preference; every later change is normalized first and then written
    /// back to preferences as well as to the engine.
    /// </summary>
    private string _virtualBg = Meeting.MeetingPrefs.VirtualBackgroundId;
    private readonly HashSet<uint> _remoteUids = new();
    private readonly Dictionary<uint, string> _remoteNames = new();
    private readonly Dictionary<uint, Role> _remoteRoles = new();
    /// <summary>
    /// Starts as true, so ApplyRoleChrome shows the open-camera label until the camera is actually
    /// turned on.
    /// </summary>
    private bool _localCameraOff = true;
    private readonly Dictionary<uint, bool> _remoteCameraOn = new();
    private readonly List<ChatBubbleEntry> _chatHistory = new();
    private string _remoteBindRetryWhere = "";

    /// <summary>
    /// Every field is assigned before InitializeComponent, because the chrome and engine setup that
    /// follow read role, room context and video sizes from these fields.
    /// </summary>
    public ClassroomWindow(string roomId, uint uid, Role role, string roomKey, string loginSessionId = "",
        string roomName = "", string hostName = "", string participantName = "", string participantId = "",
        int recordWidth = 960, int recordHeight = 720, int frameRate = 15,
        int interactiveWidth = 632, int interactiveHeight = 480,
        int interactiveFrameRate = 15, long classEndAt = 0, long joinDeadline = 0, LiveKitClassroomInfo? livekit = null,
        string shortCode = "", string conferenceNo = "",
        Meeting.RoomCapabilities? capabilities = null,
        string lessonId = "", long classStartAt = 0, long classEndScheduledAt = 0,
        RoomContext? room = null, bool ratingCanRate = false)
    {
        RoomId = roomId;
        // Only a room context whose IsClass is true is kept; any other kind is logged and dropped,
        // so the features below fall back to the classroom defaults.
        _room = room is not null && room.IsClass ? room : null;   // 非课堂 room 不当课堂
        if (room is not null && _room is null)
            NordeLixLog.D($"classroom: room.kind={room.Kind} 不是课堂,忽略 room 上下文按课堂缺省入室");
        _features = _room?.Features ?? RoomFeatures.Classroom;
        _capabilities = capabilities ?? Meeting.RoomCapabilities.Classroom;
        _livekit = livekit;
        _shortCode = (shortCode ?? string.Empty).Trim();
        _conferenceNo = (conferenceNo ?? string.Empty).Trim();
        Uid = uid;
        // A host or participant role from the room context wins over the role argument; any other
        // value maps to null and the argument is used instead.
        Role = RoleFromRoom(_room?.Role) ?? role;
        RoomToken = roomKey;
        RoomName = roomName;
        _loginSessionId = loginSessionId ?? "";
        _classEndAt = classEndAt;
        _joinDeadline = joinDeadline;
        _hostName = (hostName ?? string.Empty).Trim();
        _participantName = (participantName ?? string.Empty).Trim();
        _participantId = (participantId ?? string.Empty).Trim();
        _ratingCanRate = ratingCanRate;
        _lessonId = (lessonId ?? string.Empty).Trim();
        _classStartAt = classStartAt;
        _classEndScheduledAt = classEndScheduledAt;
        _recordWidth = recordWidth;
        _recordHeight = recordHeight;
        _frameRate = frameRate;
        _interactiveWidth = interactiveWidth;
        _interactiveHeight = interactiveHeight;
        _interactiveFrameRate = interactiveFrameRate;

        // Must run before any named element, such as AnnotationToolbar or StatusLabel, is touched.
        InitializeComponent();
        WireClassroomShell();
        AppIcon.Apply(this);
        WindowCentering.CenterBeforeShow(this);
        Loaded += (_, _) => WindowCentering.CenterOnPrimaryWorkArea(this);
        // These handlers use null-conditional calls because the annotation service is created
        // later in SetupEngine, and only when the annotation relay feature is on; until then
        // toolbar events do nothing.
        AnnotationToolbar.ToolChanged += tool => _annotationService?.SetTool(tool);
        AnnotationToolbar.ColorChanged += c => _annotationService?.SetColor(c);
        AnnotationToolbar.StrokeWidthChanged += w => _annotationService?.SetStrokeWidth(w);
        AnnotationToolbar.UndoRequested += () => _annotationService?.Undo();
        AnnotationToolbar.RedoRequested += () => _annotationService?.Redo();
        AnnotationToolbar.ClearRequested += () => _annotationService?.Clear();
        AnnotationToolbar.DeleteSelectedRequested += () => _annotationService?.DeleteSelected();
        // Participants get the compact toolbar, and its close button leaves participant annotation
        // instead of just hiding the toolbar.
        if (Role == Role.Participant)
        {
            AnnotationToolbar.ApplyCompactMode();
            AnnotationToolbar.CloseRequested += ExitParticipantAnnotation;
        }
        _elapsedTimer.Tick += OnElapsedTick;
        _networkTimer.Tick += OnNetworkQualityTick;
        UpdateClassCountdownUi();
        var title = "教室 · " + (string.IsNullOrEmpty(roomName) ? roomId : roomName);
        Title = title;
        ClassTitleLabel.Text = title;
        ClassPillLabel.Text = Role == Role.Host ? "上课中" : "课堂中";
        NordeLixLog.D($"classroom window open, roomId={roomId} role={RoleWire.Name(Role)} " +
                      $"room={(_room is null ? "旧字段" : _room.Kind + "/" + _room.Role)} " +
                      $"双摄={_features.DualCamera} 标注relay={_features.AnnotationRelay} 单共享让位={_features.SingleSharePublisher}");

        ShareCell.Visibility = Visibility.Visible;
        ApplyRoleChrome();
        UpdateAvatarPlaceholders();
        ApplyOverlayVisibility();
        ApplyVideoHostVisibility();
        OnlineParticipantsCell.Visibility = Role == Role.Host ? Visibility.Visible : Visibility.Collapsed;
        UpdateOnlineParticipantsUi();

        // In preview mode no engine is created, so the screen-share service is built with a null
        // engine and the window only shows its layout.
        if (LaunchArgs.UiPreview)
        {
            SetupScreenShareService();
            StatusLabel.Text = "UI 预览(未加入房间)";
        }
        else
        {
            // SetupEngine may return without creating an engine when credentials are missing; the
            // rest of the constructor has to cope with a null engine.
            SetupEngine();
        }
        // Runs after engine setup because CameraCount queries the engine; with no engine the count
        // is 0 and the switch-camera entry stays hidden.
        ApplySwitchCameraVisibility();

        if (LaunchArgs.UiPreview)
            MoreCell.Visibility = Visibility.Visible;

        // The chat panel, network warning and join danmaku are separate floating elements, so they
        // are re-anchored on every move, resize and state change.
        LocationChanged += (_, _) =>
        {
            PositionChatPanel();
            PositionNetworkWarningWindow();
            UpdateJoinDanmakuPosition();
        };
        SizeChanged += (_, _) =>
        {
            PositionChatPanel();
            PositionNetworkWarningWindow();
            ApplyParticipantVideoColumnUi();
            OnParticipantVideosHostAreaChanged();
            UpdateJoinDanmakuPosition();
        };
        StateChanged += (_, _) =>
        {
            PositionChatPanel();
            PositionNetworkWarningWindow();
            UpdateJoinDanmakuPosition();
        };
        StageRoot.SizeChanged += (_, _) => UpdateJoinDanmakuPosition();

        // The receive view exists only if SetupScreenShareService ran and its result was a
        // ScreenShareView; it stays null when setup stopped early for missing credentials.
        if (_remoteScreenView is not null)
        {
            RemoteScreenArea.Children.Clear();
            RemoteScreenArea.Children.Add(_remoteScreenView);
            if (Role == Role.Participant)
            {
                // The participant's annotation overlay sits on the receive view's overlay host,
                // and hit testing is switched on so strokes drawn over the shared screen reach it.
                _annotationOverlay = _annotationService?.CreateOverlayView() as AnnotationOverlay;
                if (_annotationOverlay is not null)
                {
                    _remoteScreenView.OverlayHost.Children.Add(_annotationOverlay);
                    _remoteScreenView.OverlayHost.IsHitTestVisible = true;
                }
            }
            UpdateParticipantShareButton();
            UpdateParticipantShareLayout();
            UpdateParticipantShareVideoUi();
            if (Role == Role.Participant)
            {
                UpdateParticipantAnnotEntry();
                // Preview-share mode sets the sharing flag by hand so the share layout can be
                // inspected without a real stream.
                if (LaunchArgs.UiPreview && LaunchArgs.UiPreviewShare)
                {
                    _screenSharing = true;
                    UpdateParticipantShareLayout();
                    UpdateParticipantShareVideoUi();
                }
            }
        }

        UpdateHandUi();

        // Returns early in preview mode or when credentials were missing; a failure while binding
        // or joining is reported and shown in the status bar, and the window stays open.
        Loaded += (_, _) =>
        {
            if (_engine is null) return;
            NordeLixLog.D("classroom loaded, binding local video + join");
            try
            {
                EnsureVideoBindingWhenReady();
                Join();
                UpdateCameraOffOverlays();
            }
            catch (Exception e)
            {
                NordeLixLog.D($"classroom loaded/join failed: {e}");
                ErrorReporter.ReportError("join", "进教室失败(窗口加载/入室)", e, "classroom",
                    new Dictionary<string, string> { ["roomId"] = RoomId });
                StatusLabel.Text = "进教室失败,请稍后重试";
            }
        };

        // Each automation flag arms a one-shot timer that stops itself on its first tick; the
        // delays are 4 seconds for the share and receive flags, 6 for annotation and 7 for chat.
        if (LaunchArgs.AutoShare)
        {
            NordeLixLog.D("autoShare armed");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += (_, _) => { timer.Stop(); NordeLixLog.D("autoShare firing (整屏主显示器)"); StartScreenShareSender(); };
            timer.Start();
        }
        if (!string.IsNullOrEmpty(LaunchArgs.AutoShareWindowKeyword))
        {
            var kw = LaunchArgs.AutoShareWindowKeyword;
            NordeLixLog.D($"autoShareWindow armed, keyword={kw}");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                NordeLixLog.D($"autoShareWindow firing, keyword={kw}");
                // Picks the first share source whose media name contains the keyword, ignoring
                // case; if none matches, null is still passed on after the miss is logged.
                var target = ScreenShareDiagBridge.EnumerateShareSources()
                    .FirstOrDefault(i => i.MediaName.Contains(kw, StringComparison.OrdinalIgnoreCase));
                if (target is null) NordeLixLog.D($"autoShareWindow 未找到匹配窗口: {kw}");
                StartScreenShareSender(target);
            };
            timer.Start();
        }
        if (LaunchArgs.AutoReceive)
        {
            NordeLixLog.D("autoReceive armed");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += (_, _) => { timer.Stop(); NordeLixLog.D("autoReceive firing (参会者收流端)"); StartScreenShareReceiver(); };
            timer.Start();
        }
        if (LaunchArgs.AutoAnnot)
        {
            NordeLixLog.D("autoAnnot armed");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                NordeLixLog.D("autoAnnot firing");
                // A host already sharing with an overlay window gets annotation switched on
                // directly; every other case goes through the same path as the toolbar toggle.
                if (Role == Role.Host && _screenSharing && _overlayWindow is not null)
                    SetAnnotationEnabled(true);
                else
                    OnAnnotationToggled(this, new RoutedEventArgs());
            };
            timer.Start();
        }
        if (LaunchArgs.AutoChat)
        {
            NordeLixLog.D("autoChat armed");
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                NordeLixLog.D("autoChat firing");
                // Only a sharing host opens the messages panel; for anyone else the tick just
                // logs.
                if (Role == Role.Host && _screenSharing)
                    SetChatPanelVisible(true, PanelTab.Messages);
            };
            timer.Start();
        }
    }

    /// <summary>
    /// Does nothing unless the annotation relay feature is on. Otherwise it flips the flag and
    /// pushes the new value to the annotation service, the share toolbar window and the dock menu
    /// check so they stay in agreement.
    /// </summary>
    private void ToggleAllowAnnotationFromMenu()
    {
        if (!_features.AnnotationRelay)
            return;
        _allowParticipantAnnotMenu = !_allowParticipantAnnotMenu;
        _annotationService?.SetAllowRemoteEdit(_allowParticipantAnnotMenu);
        _toolbarWindow?.SetAllowParticipant(_allowParticipantAnnotMenu);
        Stage.Dock.SetAllowAnnotationChecked(_allowParticipantAnnotMenu);
        StatusLabel.Text = _allowParticipantAnnotMenu ? "已允许参会者标注" : "已关闭参会者标注";
        NordeLixLog.D($"more: 允许参会者标注={_allowParticipantAnnotMenu}");
    }

    /// <summary>
    /// The allow-annotation menu is visible only to a host in a room with the relay feature. The
    /// share labels are reset only when not sharing, so an active share keeps its labels, and the
    /// camera label is set only while the camera is off.
    /// </summary>
    private void ApplyRoleChrome()
    {
        var isHost = Role == Role.Host;
        Stage.Dock.SetAllowAnnotationVisible(isHost && _features.AnnotationRelay);
        Stage.Dock.SetAllowAnnotationChecked(_allowParticipantAnnotMenu);
        LeaveButton.Content = isHost ? "结束" : "离开";
        LeaveLabel.Text = isHost ? "结束" : "离开";
        LeaveButton.ToolTip = isHost ? "结束课堂" : null;
        if (!_screenSharing)
        {
            ShareLabel.Text = "共享屏幕";
            ShareButton.Content = "共享屏幕";
        }
        if (_localCameraOff)
            CameraButton.Content = "打开摄像头";
    }

    /// <summary>
    /// Matches host and participant ignoring case; null or any other value gives null, which tells
    /// the caller to keep its own role.
    /// </summary>
    private static Role? RoleFromRoom(string? role)
    {
        if (string.Equals(role, "host", StringComparison.OrdinalIgnoreCase)) return Role.Host;
        if (string.Equals(role, "participant", StringComparison.OrdinalIgnoreCase)) return Role.Participant; // audience 是备选种类,教室仍走旧 role
        return null;
    }

    /// <summary>
    /// Without LiveKit credentials no engine is created, so the Loaded handler later finds a null
    /// engine and never joins.
    /// </summary>
    private void SetupEngine()
    {
        if (_livekit is null)
        {
            StatusLabel.Text = "进教室失败: 课堂服务未下发实时音视频凭证,请稍后重试";
            NordeLixLog.D("engine: 缺少 LiveKit 课堂凭证,不创建引擎、不入室");
            ErrorReporter.ReportErrorText("join", "missing livekit credentials", "课堂服务未下发实时音视频凭证(LiveKit)", "classroom",
                new Dictionary<string, string> { ["roomId"] = RoomId });
            return;
        }
        var engine = new ClassroomMeetingEngine(new Config
        {
            VideoProfile = new VideoProfile(_recordWidth, _recordHeight, _frameRate),
            AuthServerUrl = "https://v.drarato.example"
        }, _livekit);
        // The engine receives the filtered room context, which is null for non-class rooms.
        engine.Room = _room;
        _engine = engine;
        // Device ids that were already chosen are applied before the delegate and callbacks are
        // attached.
        if (_selectedRecordingDeviceId is { } recId) engine.SetRecordingDevice(recId);
        if (_selectedPlaybackDeviceId is { } playId) engine.SetPlaybackDevice(playId);
        engine.Delegate = this;
        engine.SetVirtualBackground(_virtualBg);
        // Engine events are marshalled to the UI thread with BeginInvoke, so the handlers can
        // touch controls safely and the engine thread does not wait for them.
        engine.SpeakingStateChanged += () => Dispatcher.BeginInvoke((Action)OnSpeakingStateChanged);
        // 入室弹幕:回调切到 UI 线程处理
        engine.RemoteJoined += user => Dispatcher.BeginInvoke((Action)(() => OnRemoteJoinedForDanmaku(user)));
        // Runs after _engine is assigned, so the screen-share service is created with the live
        // engine rather than null.
        SetupScreenShareService();
        // 课堂标注 relay:Mirror 经 ClassroomMeetingEngine.PublishAnnotationData 发出
        if (_features.AnnotationRelay)
        {
            _annotationService = NordeLixApi.CreateScreenAnnotation();
            _annotationService.Delegate = this;
            // Annotation JSON is published through the classroom engine; if _engine is not that
            // type the cast gives null and nothing is sent.
            _annotationService.Mirror = json => (_engine as ClassroomMeetingEngine)?.PublishAnnotationData(json);
        }
        else
            NordeLixLog.D("annot: room.features.annotationRelay=false,不建立课堂标注 relay");
        // Started last, once the engine exists, because the refresh result reloads the engine's
        // background image.
        StartClassroomBackgroundRefresh();
        RebuildMemberWall(force: false);
    }

    /// <summary>
    /// 每次进教室后台静默查远端背景版本,有更新就刷新缓存并重载虚拟背景图。
    /// 失败静默:沿用缓存/随包图。
    /// </summary>
    private void StartClassroomBackgroundRefresh()
    {
        // Fire-and-forget on the thread pool: a null meta or a failed EnsureAsync stops quietly,
        // and only the final engine calls are marshalled back to the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var meta = await ClassroomBackgroundStore.FetchMetaAsync().ConfigureAwait(false);
                if (meta is null) return;
                if (!await ClassroomBackgroundStore.EnsureAsync(meta).ConfigureAwait(false)) return;
                await Dispatcher.InvokeAsync(() =>
                {
                    _engine?.RefreshVirtualBackgroundImage();
                    // Reloading the image alone does not change what is shown, so the background
                    // is re-applied only when the current selection is the unified-ai id.
                    if (_virtualBg == "unified-ai")
                        _engine?.SetVirtualBackground(_virtualBg);   // 当前就是该背景:重新应用
                    NordeLixLog.D($"classroom background: 已应用 version={meta.Version}");
                });
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the cached or bundled image stays in use.
                NordeLixLog.D($"classroom background: 刷新失败(沿用缓存/随包图): {e.Message}");
            }
        });
    }

    private void SetupScreenShareService()
    {
        // In preview mode _engine is still null here.
        _screenShareService = NordeLixApi.CreateScreenShare(_engine);
        _screenShareService.Delegate = this;
        _remoteScreenView = _screenShareService.CreateReceiveView() as ScreenShareView;
        // 课堂收端:缩放/平移只作用于远端共享画面
        if (_remoteScreenView is { } view)
        {
            // Clipping keeps a zoomed frame inside the view; the centre origin makes scaling grow
            // from the middle, and the translate after the scale pans the enlarged picture.
            view.ClipToBounds = true;
            view.RenderTransformOrigin = new Point(0.5, 0.5);
            view.RenderTransform = new TransformGroup
            {
                Children = { new ScaleTransform(1, 1), new TranslateTransform(0, 0) }
            };
            // Preview events are used so zoom and drag see the input before any child element
            // handles it.
            view.PreviewMouseWheel += OnRemoteShareWheel;
            view.PreviewMouseLeftButtonDown += OnRemoteSharePointerDown;
            view.PreviewMouseMove += OnRemoteSharePointerMove;
            view.PreviewMouseLeftButtonUp += OnRemoteSharePointerUp;
            // Clears the drag flag when capture is lost, so a drag cannot stay stuck once the
            // pointer leaves without a button-up.
            view.LostMouseCapture += (_, _) => _remoteShareDragging = false;
        }
    }

    private int CameraCount()
    {
        // Returns 0 when there is no engine or enumeration throws, which keeps camera switching
        // hidden.
        try { return _engine?.EnumerateDevices(DeviceType.Camera).Count ?? 0; }
        catch (Exception e) { NordeLixLog.D("more: 摄像头枚举失败: " + e.Message); return 0; }
    }

    private bool HasMultipleCameras() => CameraCount() > 1;

    /// <summary>
    /// The More cell is always shown; camera switching appears only with two or more cameras, and
    /// invite availability follows CanInvite.
    /// </summary>
    private void ApplySwitchCameraVisibility()
    {
        var count = CameraCount();
        var visible = count > 1;
        NordeLixLog.D($"more: 摄像头数={count}, 显示切换摄像头={visible}");
        MoreCell.Visibility = Visibility.Visible;
        Stage.Dock.SetSwitchCameraVisible(visible);
        Stage.Dock.SetInviteAvailable(CanInvite);
    }
    private void OnMoreClick(object sender, RoutedEventArgs e) { }

    private void OnMoreSwitchCamera(object sender, RoutedEventArgs e) => OnSwitchCamera(sender, e);

    private void OnMoreVirtualBg(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item) return;
        // The item's Tag carries the background id, defaulting to "off", and its Header gives the
        // name shown in the notice.
        ApplyVirtualBackground((item.Tag as string) ?? "off", item.Header as string ?? "虚拟背景");
    }

    private void ApplyVirtualBackground(string id, string name)
    {
        // Normalized once here so the value that is persisted, sent to the engine and shown in the
        // dock is the same.
        _virtualBg = VirtualBackgroundPrefs.Normalize(id);
        Meeting.MeetingPrefs.SetVirtualBackground(_virtualBg);
        _engine?.SetVirtualBackground(_virtualBg);
        SyncVirtualBgChecks();
        _shareControlBarWindow?.SetVirtualBg(_virtualBg);
        ShowClassEndNotice("虚拟背景: " + name);
        NordeLixLog.D($"more: 虚拟背景 → {name} ({_virtualBg})");
    }

    private void SyncVirtualBgChecks() => Stage.Dock.SetVirtualBg(_virtualBg);

    /// <summary>是否允许打开邀请弹层:短码(课堂)或会议号(会议)任一。</summary>
    private bool CanInvite => _shortCode.Length > 0 || _conferenceNo.Length > 0;

    private void OnMoreInvite(object sender, RoutedEventArgs e)
    {
        if (!CanInvite)
        {
            ShowClassEndNotice("邀请链接暂不可用");
            return;
        }
        // A conference number takes precedence; the short-code link is built only when no
        // conference number is present.
        var fallback = _conferenceNo.Length > 0
            ? Meeting.MeetingApi.WebUrl(_conferenceNo)
            : "https://vbizserver.drarato.example".TrimEnd('/') + "/s/" + _shortCode;
        NordeLixLog.D("more: 打开邀请弹层 fallback=" + fallback);
        ShowInviteDialog(_conferenceNo, fallback);
    }

    /// <summary>窗口最小化时弹层置顶居中并排除出抓图;否则归属本窗口。</summary>
    private void ShowInviteDialog(string meetingNo, string fallback)
    {
        var win = new Meeting.MeetingInviteWindow(meetingNo, fallback);
        if (WindowState == WindowState.Minimized)
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.Topmost = true;
            ExcludeFromCaptureWhenShown(win);
        }
        else
        {
            win.Owner = this;
        }
        // ShowDialog blocks here until the invite window closes.
        win.ShowDialog();
    }
    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        // Acts as a toggle: a visible settings window is hidden. With no engine nothing opens,
        // because the device lists come from the engine.
        if (_settingsWindow is { IsVisible: true })
        {
            _settingsWindow.Hide();
            return;
        }
        if (_engine is null)
            return;
        // Created once and reused, but repopulated with freshly enumerated devices on every open,
        // so devices plugged in meanwhile show up.
        var win = _settingsWindow ??= CreateSettingsWindow();
        var inputSupported = _engine.SupportsDeviceEnumerationFor(DeviceType.Microphone);
        var microphones = _engine.EnumerateDevices(DeviceType.Microphone);
        var speakers = _engine.EnumerateDevices(DeviceType.Speaker);
        NordeLixLog.D($"settings: 设备枚举 支持={inputSupported} 录音={microphones.Count} 播放={speakers.Count}");
        win.Populate(microphones, speakers, _selectedRecordingDeviceId, _selectedPlaybackDeviceId, _virtualBg, inputSupported);
        PositionSettingsWindow(win);
        win.Show();
        win.Activate();
    }

    private SettingsWindow CreateSettingsWindow()
    {
        var win = new SettingsWindow();
        win.RecordingPicked += (id, name) =>
        {
            // The selected id is stored only when the engine accepts the device; on failure the
            // previous selection is kept and an error is shown.
            if (_engine is { } engine && engine.SetRecordingDevice(id))
            {
                _selectedRecordingDeviceId = id;
                win.ShowStatus($"声音来源: {name}", false);
                NordeLixLog.D($"settings: 声音来源 → {name} ({id})");
            }
            else
            {
                win.ShowStatus("切换声音来源失败", false);
            }
        };
        win.PlaybackPicked += (id, name) =>
        {
            if (_engine is { } engine && engine.SetPlaybackDevice(id))
            {
                _selectedPlaybackDeviceId = id;
                win.ShowStatus($"外放声音: {name}", false);
                NordeLixLog.D($"settings: 外放声音 → {name} ({id})");
            }
            else
            {
                win.ShowStatus("切换外放声音失败", false);
            }
        };
        win.VirtualBgPicked += (id, name) =>
        {
            // Follows the same steps as ApplyVirtualBackground, but reports the change inside the
            // settings window instead of as a class notice.
            _virtualBg = VirtualBackgroundPrefs.Normalize(id);
            Meeting.MeetingPrefs.SetVirtualBackground(_virtualBg);
            _engine?.SetVirtualBackground(_virtualBg);
            SyncVirtualBgChecks();
            _shareControlBarWindow?.SetVirtualBg(_virtualBg);
            win.ShowStatus($"虚拟背景: {name}", false);
        };
        // Close only hides the window, so the instance and its handlers are reused next time.
        win.CloseRequested += () => win.Hide();
        return win;
    }
    /// <summary>
    /// While sharing, the window sits horizontally centred 8 px above the share control bar; for
    /// example a bar at Left 100 and Width 600 with a 400-wide window gives Left 200. Otherwise it
    /// is centred on the classroom window.
    /// </summary>
    private void PositionSettingsWindow(SettingsWindow win)
    {
        if (_screenSharing && _shareControlBarWindow is { IsVisible: true } bar)
        {
            win.Left = bar.Left + (bar.Width - win.Width) / 2;
            win.Top = bar.Top - win.Height - 8;
        }
        else
        {
            win.Left = Left + (ActualWidth - win.Width) / 2;
            win.Top = Top + (ActualHeight - win.Height) / 2;
        }
    }
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ((HwndSource)PresentationSource.FromVisual(this)!)?.AddHook(ClassroomWndProc);
    }

    /// <summary>
    /// Blocks the restore only for a host who is sharing and whose window was minimized for the
    /// share; every other message passes through unhandled.
    /// </summary>
    private nint ClassroomWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // 共享期间教室窗口保持最小化:拦截任务栏点击触发的还原
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_RESTORE = 0xF120;
        // The low four bits of the SC value are used by the system, so wParam is masked with
        // 0xFFF0 before it is compared.
        if (msg == WM_SYSCOMMAND &&
            ((wParam.ToInt64() & 0xFFF0) == SC_RESTORE) &&
            Role == Role.Host && _screenSharing && _minimizedForShare)
        {
            handled = true;
            NordeLixLog.D("classroom: 共享期间拦截任务栏还原(教室窗口保持最小化)");
            return nint.Zero;
        }
        return nint.Zero;
    }

    // ---- 聊天 / 成员 面板(单窗口 + tabs) ----

    private ChatSurfaceWindow ChatPanel
    {
        get
        {
            // Created on first use and owned by the classroom window; later calls return the same
            // instance.
            if (_chatPanelWindow is null)
            {
                var win = new ChatSurfaceWindow(ChatSurfaceMode.Bubbles, null) { Owner = this };
                win.CloseClicked += () => SetChatPanelVisible(false, PanelTab.Messages);
                win.SendClicked += SendChatInput;
                // Switching tabs updates the chat and members buttons and the share bar's active
                // states, and focuses the input only on the messages tab.
                win.TabChanged += members =>
                {
                    _panelTab = members ? PanelTab.Members : PanelTab.Messages;
                    SetChatButtonState(_chatPanelVisible && !members);
                    SetMembersButtonState(_chatPanelVisible && members);
                    _shareControlBarWindow?.SetChatActive(_chatPanelVisible && !members);
                    _shareControlBarWindow?.SetMembersActive(_chatPanelVisible && members);
                    if (!members) win.FocusInput();
                };
                win.UserDragged += () =>
                {
                    // The drag offset is recorded only while the panel is detached during a share,
                    // measured from the share bar so the panel can follow the bar later.
                    if (_chatPanelShareDetached && _shareControlBarWindow is { } bar)
                    {
                        _chatPanelUserMoved = true;
                        _chatPanelDragOffset = new Point(win.Left - bar.Left, win.Top - bar.Top);
                        NordeLixLog.D($"chat: 聊天面板已拖动 offset={_chatPanelDragOffset}");
                    }
                };
                _chatPanelWindow = win;
            }
            return _chatPanelWindow;
        }
    }

    private void OnChatClick(object sender, RoutedEventArgs e)
    {
        // Opens the panel when it is hidden or showing the other tab, and closes it only when it
        // is already open on the messages tab.
        var wantOpen = !_chatPanelVisible || _panelTab != PanelTab.Messages;
        SetChatPanelVisible(wantOpen, PanelTab.Messages);
    }

    private void OnMembersClick(object sender, RoutedEventArgs e)
    {
        // Mirrors the chat toggle: a second click closes the panel only when it is already open on
        // the members tab.
        var wantOpen = !_chatPanelVisible || _panelTab != PanelTab.Members;
        SetChatPanelVisible(wantOpen, PanelTab.Members);
    }
}
