/*
 * Runs one meeting session over a LiveKit room. ConnectAsync starts echo processing and the
 * remote-audio mixer, wires the room events, publishes camera and microphone tracks that stay
 * published for the whole session and are only muted, then starts microphone capture with a
 * per-second health check. Remote camera, screen and audio tracks flow from subscription events
 * into per-identity reader loops, pending maps and the mixer. Screen sharing can crop one window
 * out of its monitor and follow it across monitors, with _screenGate and revision and generation
 * counters discarding stale callbacks. Chat, hand and status travel as data messages, attributes
 * and metadata; received messages are deduplicated and CanReachRoom gates sends.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using NordeLix;
using LiveKit.Rtc;
using LiveKit.Proto;
using Windows.Graphics.Capture;

namespace BrivoDor.Meeting;

/// <summary>
/// Meeting client backed by the native LiveKit WebRTC SDK.
/// Voice, camera and screen-share media are real RTP tracks.
/// </summary>
public sealed class MeetingLiveKitEngine : IDisposable
{
    /// <summary>
    /// The publication's "Handle" property is looked up once, whether public or not.
    /// ApplyRemoteCameraQualityLow reads it to get the native handle for a raw quality request;
    /// when the property isn't found this field is null and that method returns without sending
    /// anything.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo? PublicationHandleProperty =
        typeof(LiveKit.Rtc.TrackPublication).GetProperty("Handle",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic);

    /// <summary>
    /// Track name that marks a camera publication as the secondary camera.
    /// IsSecondaryCameraPublication compares names against it ordinally, so any other camera-source
    /// publication is treated as the participant's main camera.
    /// </summary>
    private const string SecondaryCameraTrackName = "camera-secondary";
    /// <summary>
    /// Flag for MonitorFromWindow so that a window overlapping no monitor still maps to the closest
    /// one instead of yielding no monitor at all.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2u;

    /// <summary>
    /// Assigned only after Room.ConnectAsync succeeds, so a failed connect leaves it null and
    /// ConnectAsync may be called again; once set, later ConnectAsync calls return at once.
    /// </summary>
    private LiveKit.Rtc.Room? _room;
    /// <summary>
    /// Linked to the caller's token in ConnectAsync; its token bounds the connect and the
    /// publication of the local camera and microphone tracks, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// _connected follows the transport: false while reconnecting and after a disconnect. Together
    /// with _disposed it forms CanReachRoom, which gates sends, track mute changes and the
    /// forwarding of camera and microphone frames.
    /// </summary>
    private bool _connected, _disposed;
    private uint _localUid;
    private long _localUserId;
    private string _localIdentity = "";
    private string _localName = "";
    private string _localRole = "participant";
    private RoomContext? _roomContext;
    private ParticipantDevice? _localDevice;
    /// <summary>
    /// _standby keeps the camera track muted while the camera is nominally on. _handRaised is
    /// stored even offline so the next metadata publish still carries it.
    /// </summary>
    private bool _micEnabled, _cameraEnabled, _handRaised, _standby;
    /// <summary>
    /// Server-clock time (from ServerNowMs) at which the camera was last switched on; published as
    /// camAt and reset to 0 when the camera goes off.
    /// </summary>
    private long _cameraOnAt;
    private long _serverOffsetMs; // serverNow - localNow

    /// <summary>
    /// Whitelist for envelopes on the unified "pl-room" topic: an event not listed here is dropped.
    /// On other topics, a "type" value in this set selects payload-key deduplication.
    /// </summary>
    private static readonly HashSet<string> RoomSignalingEvents = new(StringComparer.Ordinal)
    {
        "chat", "transcript", "screen-interrupt", "meeting-extended",
        "role-policy", "mic-policy", "member-action", "video-policy",
        "hand", "end", "away",
    };

    /// <summary>
    /// Events that may also arrive in the class-shaped legacy form, named by a "t" field. For
    /// these, the dedup key is built from the event, timestamp and sender rather than from the
    /// whole payload.
    /// </summary>
    private static readonly HashSet<string> ClassSignalingEvents = new(StringComparer.Ordinal)
    {
        "chat",
        "hand",
        "end",
        "away",
    };

    /// <summary>
    /// One dedup window shared by the unified and the legacy receive paths. A key that Accept
    /// rejects drops the message, so a signal that arrives by both paths is delivered once whenever
    /// both copies produce the same key.
    /// </summary>
    private readonly RoomSignaling.DedupWindow _roomSignalingSeen = new(800L, 256);

    // ---- local capture ----
    private LiveKit.Rtc.VideoSource? _videoSource;
    private LiveKit.Rtc.LocalVideoTrack? _videoTrack;
    private LiveKit.Rtc.AudioSource? _audioSource;
    private LiveKit.Rtc.LocalAudioTrack? _audioTrack;
    /// <summary>
    /// A new capture instance is created each time the camera is switched on (StartCameraCapture);
    /// switching off only stops the current one.
    /// </summary>
    private MeetingCameraCapture? _camera;
    private MeetingMicCapture? _mic;
    /// <summary>
    /// Last chosen recording endpoint. It is kept even when no capture exists, so the capture
    /// created in ConnectAsync picks it up through SetPreferredDevice.
    /// </summary>
    private string? _recordingDeviceId, _recordingDeviceName;
    /// <summary>
    /// Last chosen playback endpoint. PlaybackWaveOutDeviceId resolves it to a waveOut id whenever
    /// the player is started.
    /// </summary>
    private string? _playbackDeviceId, _playbackDeviceName;
    private int _recordingDeviceVersion; // 每次换声音来源都加一,用来识别过期的切换请求
    /// <summary>
    /// One-second timer created by StartMicWatchdog; Dispose releases it first so no health check
    /// runs during teardown.
    /// </summary>
    private System.Threading.Timer? _micWatchdog;
    private readonly MicCaptureHealth _micHealth = new();
    private readonly WindowsVirtualBackground _virtualBackground = new();
    /// <summary>
    /// Frame counter behind camera timestamps. Each frame is stamped counter × 1,000,000 / 30, so
    /// the 30th frame gets 1,000,000, which is one second of 30 fps video in microseconds.
    /// </summary>
    private long _videoPts;
    /// <summary>
    /// Only every 30th frame reaches the brightness check. _cameraBlackSinceMs holds the tick at
    /// which a black run began (0 when the picture is not black), and _cameraBlackLastLogMs
    /// throttles the warning.
    /// </summary>
    private long _cameraFrameSeq;
    private long _cameraBlackSinceMs;
    private long _cameraBlackLastLogMs;

    /// <summary>
    /// The timer is started only once; later calls return while it exists. Only the exact value "1"
    /// in the environment variable disables it, so "true" or "yes" leave the watchdog on. The first
    /// check runs one second after start and then every second on a thread-pool thread.
    /// </summary>
    private void StartMicWatchdog()
    {
        if (_micWatchdog != null) return;
        if (string.Equals(Environment.GetEnvironmentVariable("NORDELIX_DISABLE_MIC_WATCHDOG"),
                          "1", StringComparison.Ordinal))
        {
            NordeLixLog.D("meeting mic: 采集健康看门狗被 NORDELIX_DISABLE_MIC_WATCHDOG=1 关闭");
            return;
        }
        _micWatchdog = new System.Threading.Timer(_ => CheckMicHealth(), null,
                                                  TimeSpan.FromSeconds(1),
                                                  TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Reentrancy flag for CheckMicHealth: 1 while a check is running. Timer callbacks can overlap
    /// when one check, such as a capture restart, outlasts the one-second period; the overlapping
    /// tick sees 1 and skips.
    /// </summary>
    private int _micHealthBusy;

    /// <summary>
    /// 每秒核对一次麦克风是否在出有效的声音(<see cref="MicCaptureHealth"/>)。
    /// </summary>
    private void CheckMicHealth()
    {
        if (Interlocked.Exchange(ref _micHealthBusy, 1) != 0) return; // 上一轮还没跑完
        try { CheckMicHealthCore(); }
        finally { Interlocked.Exchange(ref _micHealthBusy, 0); }
    }

    /// <summary>
    /// _mic is read once into a local so a concurrent swap or dispose cannot change the instance
    /// mid-check. Nothing is evaluated while the mic is off or the room is unreachable, so a muted
    /// or reconnecting session never triggers restarts or warnings. MicCaptureHealth picks the
    /// action from the frames fed in OnMicPcm; this method only carries it out and reports the
    /// outcome back with the same tick.
    /// </summary>
    private void CheckMicHealthCore()
    {
        var mic = _mic;
        if (mic == null || !_micEnabled || !CanReachRoom) return;
        var now = Environment.TickCount64;

        MicCaptureHealth.Action action;
        // Errors from Evaluate are logged and the tick is skipped rather than letting an exception
        // escape into the timer thread.
        try { action = _micHealth.Evaluate(now); }
        catch (Exception ex) { NordeLixLog.D("meeting mic: 健康检查异常 " + ex.Message); return; }

        switch (action)
        {
            // On success the tracker is told that capture restarted on the fallback. On failure
            // the detail in sw is logged and also raised through Error so the UI can show it.
            case MicCaptureHealth.Action.SwitchToFallback:
                if (mic.SwitchToFallback(out var sw))
                {
                    _micHealth.MarkCaptureRestarted(usingFallback: true, now);
                    NordeLixLog.D($"meeting mic: 开麦后收不到采集帧,已切换 WinMM 兜底 {sw}");
                }
                else
                {
                    _micHealth.MarkCaptureRestarted(usingFallback: mic.UsingFallback, now);
                    NordeLixLog.D($"meeting mic: 切换 WinMM 兜底失败 {sw}");
                    Error?.Invoke("麦克风采集不可用:" + sw);
                }
                break;

            // Both outcomes record a restart at this tick with whichever path the mic reports as
            // active; only a failed restart reaches Error.
            case MicCaptureHealth.Action.RestartCapture:
                if (mic.RestartPrimary(out var restart))
                {
                    _micHealth.MarkCaptureRestarted(mic.UsingFallback, now);
                    NordeLixLog.D($"meeting mic: 采集持续数字静音,已重启采集 {restart}");
                }
                else
                {
                    _micHealth.MarkCaptureRestarted(mic.UsingFallback, now);
                    Error?.Invoke("麦克风采集失败:" + restart);
                }
                break;

            // The two warning actions only log and raise Error; they change no capture state.
            case MicCaptureHealth.Action.WarnNoFrames:
                NordeLixLog.D("meeting mic: 始终收不到采集帧 " + mic.Describe());
                Error?.Invoke("麦克风没有采集到声音:收不到麦克风音频帧,请检查 Windows 麦克风设备/隐私权限,或拔插耳机后重试");
                break;

            case MicCaptureHealth.Action.WarnSilent:
                NordeLixLog.D("meeting mic: 采集帧持续为数字静音 " + mic.Describe());
                Error?.Invoke("麦克风没有拾音:采集到的都是静音,请检查麦克风是否被静音、是否选错输入设备");
                break;
        }
    }

    /// <summary>
    /// Local preview sink; it can hold several window targets at once through AddHwnd and
    /// RemoveHwnd.
    /// </summary>
    private readonly HwndVideoSink _localSink = new();
    /// <summary>
    /// One sink per remote identity, created on the first SetupCameraView or reader start. It
    /// carries both the main and the secondary camera picture of that participant.
    /// </summary>
    private readonly ConcurrentDictionary<string, HwndVideoSink> _cameraSinks = new(StringComparer.Ordinal);
    /// <summary>
    /// Main camera tracks that were subscribed before any view existed for the identity.
    /// SetupCameraView consumes the entry and starts the reader loop.
    /// </summary>
    private readonly ConcurrentDictionary<string, (LiveKit.Rtc.RemoteTrack Track, string Sid)> _pendingCamera = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancellation source of each running main camera reader, keyed by identity. The presence of a
    /// key also blocks StartCameraLoop from starting a second reader for that identity.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cameraLoops = new(StringComparer.Ordinal);
    /// <summary>
    /// Same pending-track and reader pair for the secondary camera. Its reader removes its own
    /// entry on exit, but only while the entry is still its own source.
    /// </summary>
    private readonly ConcurrentDictionary<string, (LiveKit.Rtc.RemoteTrack Track, string Sid)> _pendingSecondaryCamera = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _secondaryCameraLoops = new(StringComparer.Ordinal);
    /// <summary>
    /// When set, each camera publication that is seen gets a LOW receive-quality request. Read from
    /// native event callbacks as well as UI calls, hence volatile.
    /// </summary>
    private volatile bool _preferRemoteLow;

    /// <summary>Latest-frame-wins gate for this synchronous native event.</summary>
    private int _screenFrameBusy;

    // ---- remote media ----
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _audioLoops = new(StringComparer.Ordinal);
    /// <summary>
    /// Remote microphone streams keyed by identity. Each entry is also registered with _mixer, and
    /// StopRemoteAudio removes it from both.
    /// </summary>
    private readonly ConcurrentDictionary<string, MixerSource> _audioStreams = new(StringComparer.Ordinal);
    /// <summary>
    /// Echo processor for the microphone path. OnMicPcm feeds captured audio to ProcessCapture,
    /// while the mixer loop and the remote screen-audio loop feed received audio to ProcessReverse.
    /// </summary>
    private MeetingApm? _apm;
    private LiveKit.Rtc.AudioMixer? _mixer;
    /// <summary>
    /// waveOut-based player fed by the mixer loop; SetPlaybackDevice can move it to another device
    /// while it runs.
    /// </summary>
    private ClassroomAudioPlayer? _audioPlayer;
    private CancellationTokenSource? _mixLoop;
    /// <summary>
    /// Current screen capture. RestartRegionCapture swaps it in place when the shared window moves
    /// to another monitor, and StopScreenShare clears it under _screenGate.
    /// </summary>
    private Win32ScreenCapture? _screenCapture;
    private LiveKit.Rtc.VideoSource? _screenSource;
    private LiveKit.Rtc.LocalVideoTrack? _screenTrack;
    private LiveKit.Rtc.AudioSource? _screenAudioSource;
    private LiveKit.Rtc.LocalAudioTrack? _screenAudioTrack;
    private WasapiLoopbackCapture? _screenAudioCapture;
    private MeetingApm? _screenApm;
    private CancellationTokenSource? _screenSendCts;
    private bool _screenSending;
    /// <summary>
    /// Reused native frame for screen publishing; it is recreated only when the outgoing width or
    /// height changes.
    /// </summary>
    private LiveKit.Rtc.VideoFrame? _screenFrame;
    private int _screenFrameWidth, _screenFrameHeight;
    /// <summary>
    /// Published size fixed at share start. OnScreenFrame scales or crops every captured frame to
    /// it, so the encoder always receives one resolution.
    /// </summary>
    private int _screenPubW, _screenPubH;
    /// <summary>
    /// Scratch buffer for scaling and cropping. It is grown to pubW × pubH × 4 bytes when too small
    /// and reused across frames.
    /// </summary>
    private byte[]? _screenScaleBuffer;
    /// <summary>
    /// In region mode the whole monitor is captured and each frame is cropped to _screenCrop, which
    /// is the window rectangle in monitor-relative pixels.
    /// </summary>
    private bool _screenRegionMode;
    private Win32.RECT _screenMonitorRect;
    private System.Windows.Int32Rect? _screenCrop;
    private nint _screenWindowId;
    private nint _screenMonitor;
    private Win32.RECT? _screenWindowRect;
    /// <summary>
    /// True while RestartRegionCapture moves capture to another monitor. It blocks a second
    /// restart, and OnScreenFrame drops region frames while it is set.
    /// </summary>
    private bool _screenRestarting;
    /// <summary>
    /// Bumped whenever a capture instance is started or retired. Each capture's callbacks carry the
    /// generation they were created with, and OnScreenFrame drops frames whose generation is no
    /// longer current.
    /// </summary>
    private int _screenCaptureGeneration;
    /// <summary>
    /// Bumped once per share start and once per stop. Geometry callbacks and restarts carry the
    /// revision they belong to and do nothing once it has changed.
    /// </summary>
    private int _screenShareRevision;
    /// <summary>
    /// Polls the shared window's rectangle; its callback updates the crop and raises
    /// ScreenShareWindowFrame.
    /// </summary>
    private WindowGeometryPoller? _screenGeometry;
    private nint _screenHwnd;
    private readonly HwndVideoSink _screenSink = new();
    /// <summary>
    /// Only one remote screen share is shown at a time; the field is empty when none is attached.
    /// </summary>
    private string _remoteScreenIdentity = "";
    private LiveKit.Rtc.RemoteTrack? _remoteScreenTrack;
    private CancellationTokenSource? _remoteScreenLoop;
    private CancellationTokenSource? _remoteScreenAudioLoop;
    private string _screenSid = "", _screenAudioSid = "";
    /// <summary>
    /// Guards the screen-share fields touched by the capture thread, the geometry poller, restart
    /// tasks and StopScreenShare. No await and no capture start runs while it is held.
    /// </summary>
    private readonly object _screenGate = new();

    /// <summary>
    /// Identities from the last ActiveSpeakersChanged event. The set is replaced as a whole on each
    /// event, and Snapshot reads it under _speakingGate.
    /// </summary>
    private readonly HashSet<string> _speaking = new(StringComparer.Ordinal);
    private readonly object _speakingGate = new();

    // ---- state ----
    public event Action<IReadOnlyList<MeetingLiveKitEngine.ParticipantInfo>>? ParticipantsChanged;
    public event Action<MeetingLiveKitEngine.ParticipantInfo>? ParticipantJoined;
    public event Action<string, JsonElement, string>? DataReceived;
    public event Action<bool, bool>? LocalMediaChanged;
    public event Action<bool>? LocalScreenShareChanged;
    public event Action<string, bool>? RemoteScreenChanged;
    public event Action<int, int>? RemoteScreenSizeChanged;
    public event Action<System.Windows.Int32Rect?>? ScreenShareWindowFrame;
    public event Action<string>? ScreenShareHealth;
    public event Action<VideoPointerEvent>? ScreenPointerInput;
    /// <summary>
    /// Starts at excellent and changes only when a quality event for the local participant arrives.
    /// </summary>
    public ConnectionQuality LocalNetworkQuality { get; private set; } = ConnectionQuality.QualityExcellent;
    public event Action<ConnectionQuality>? LocalQualityChanged;
    public event Action? Reconnecting;
    public event Action? Reconnected;
    public event Action? Disconnected;
    public event Action<string>? Error;
    /// <summary>Raw BGRA frame of the remote screen share.</summary>
    public event Action<byte[], int, int>? RemoteScreenFrame;

    /// <summary>Decoded remote screen-share audio: 48k mono PCM16.</summary>
    public event Action<byte[], int, int>? RemoteScreenAudioReceived;

    public event Action<string>? RemoteCameraFirstFrame;

    /// <summary>
    /// Pointer input from the remote screen-share window is forwarded to ScreenPointerInput. The
    /// sink only produces it after SetupScreenView enables input on a window.
    /// </summary>
    public MeetingLiveKitEngine() => _screenSink.PointerInput += ev => ScreenPointerInput?.Invoke(ev);

    public bool IsConnected => _connected;
    public string LocalIdentity => _localIdentity;
    public RoomContext? RoomContext => _roomContext;
    public uint LocalUid => _localUid;
    public string LocalName => _localName;
    public long LocalUserId => _localUserId;
    public string LocalRole => _localRole;
    public bool MicEnabled => _micEnabled;
    public bool CameraEnabled => _cameraEnabled;
    public bool HandRaised => _handRaised;
    public bool IsScreenSharing => _screenSending;
    /// <summary>
    /// Follows the remote track field, which StopRemoteScreenLoop clears.
    /// </summary>
    public bool HasRemoteScreen => _remoteScreenTrack != null;
    public string RemoteScreenIdentity => _remoteScreenIdentity;

    /// <summary>
    /// Null or blank roles fall back to "participant". The role reaches other clients through the
    /// next PublishMetadataAsync.
    /// </summary>
    public void SetLocalRole(string? role) => _localRole = string.IsNullOrWhiteSpace(role) ? "participant" : role;

    /// <summary>
    /// A null context clears the stored context but leaves identity, role and features as they
    /// were. A blank identity keeps the current one, and a role is applied only when IsKnownRole
    /// accepts it.
    /// </summary>
    public void SetRoomContext(RoomContext? room)
    {
        _roomContext = room;
        if (room is null) return;
        if (!string.IsNullOrWhiteSpace(room.Identity)) _localIdentity = room.Identity;
        if (BrivoDor.RoomContext.IsKnownRole(room.Role)) SetLocalRole(room.Role);
        SetRoomFeatures(room.Features);
    }

    private volatile bool _secondaryCameraEnabled = true;

    /// <summary>
    /// Disabling dual camera stops every running secondary-camera reader and forgets pending
    /// secondary tracks. Re-enabling it only lets later subscriptions and view setups attach them.
    /// Null features leave the current setting unchanged.
    /// </summary>
    public void SetRoomFeatures(RoomFeatures? features)
    {
        if (features is null) return;
        _secondaryCameraEnabled = features.DualCamera;
        if (features.DualCamera) return;
        // Keys are copied first because StopSecondaryCameraLoop removes entries from the same
        // dictionary.
        foreach (var identity in _secondaryCameraLoops.Keys.ToArray())
            StopSecondaryCameraLoop(identity);
        _pendingSecondaryCamera.Clear();
    }

    public void SetLocalDevice(ParticipantDevice? device) => _localDevice = device;
    public void SetServerOffset(long offsetMs) => _serverOffsetMs = offsetMs;
    /// <summary>
    /// Local UTC milliseconds corrected by the offset from SetServerOffset; for example, local
    /// 1,000,000 with an offset of −250 gives 999,750.
    /// </summary>
    public long ServerNowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _serverOffsetMs;

    /// <summary>
    /// Order matters. The echo processor and the player and mixer start before the room exists,
    /// event handlers are wired before connecting so no early event is missed, and local tracks are
    /// published before existing participants and screen shares are scanned. Microphone capture
    /// starts last, once its audio source exists. A capture failure is reported but does not fail
    /// the connection, and SetMicEnabled retries it later. Exceptions from Room.ConnectAsync
    /// propagate and leave _room null.
    /// </summary>
    public async Task ConnectAsync(string url, string token, uint uid, string name, long userId,
                                   CancellationToken ct = default)
    {
        if (_room != null) return;

        _localUid = uid;
        _localName = name;
        _localUserId = userId;
        // An identity set through SetRoomContext wins; otherwise the uid as text is used until
        // MarkParticipant sees the server identity.
        if (string.IsNullOrEmpty(_localIdentity)) _localIdentity = uid.ToString();
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // A processor left from an earlier attempt is disposed before a new one starts.
        try { _apm?.Dispose(); } catch { }
        _apm = new MeetingApm();
        _apm.Start();

        StartAudioMixer();

        var room = new LiveKit.Rtc.Room();
        WireRoom(room);
        // With AutoSubscribe on, every remote track is subscribed automatically and arrives
        // through OnTrackSubscribed.
        await room.ConnectAsync(url, token, new LiveKit.Rtc.RoomOptions
        {
            AdaptiveStream = true,
            Dynacast = true,
            AutoSubscribe = true,
        }, _lifetime.Token).ConfigureAwait(false);
        _room = room;
        _connected = true;

        // Publish tracks, then send initial metadata.
        await PublishLocalTracksAsync(room).ConfigureAwait(false);

        // Pick up participants already present (with existing tracks).
        foreach (var p in room.RemoteParticipants.Values)
            MarkParticipant(p);
        ScanExistingScreenShare(room);
        EmitParticipants();

        // Returns at once when the mixer already exists. If the player failed to start before
        // connecting, this call tries again.
        StartAudioMixer();
        // Status reset at (re)connect only — must not run on every mute toggle.
        _micHealth.Reset(Environment.TickCount64);

        // A fresh capture per connection; SetPreferredDevice applies any device chosen with
        // SetRecordingDevice before the connect.
        _mic = new MeetingMicCapture();
        _mic.SetPreferredDevice(_recordingDeviceId, _recordingDeviceName);
        var micStarted = _mic.Start(OnMicPcm, out var micStatus);
        if (!string.IsNullOrEmpty(micStatus)) NordeLixLog.D("meeting mic: " + micStatus);
        if (!micStarted)
        {
            Error?.Invoke("麦克风打开失败:" + micStatus);
            NordeLixLog.D("meeting mic: 采集启动失败(开麦时会自动重试) " + micStatus);
        }
        StartMicWatchdog();
    }

    /// <summary>
    /// Each participant, mute, metadata, name, attribute and speaker change ends in
    /// EmitParticipants. The list the UI receives is therefore rebuilt from room state each time
    /// rather than patched.
    /// </summary>
    private void WireRoom(LiveKit.Rtc.Room room)
    {
        // A join raises the full list first, then ParticipantJoined with a snapshot of the
        // newcomer.
        room.ParticipantConnected += (_, p) =>
        {
            MarkParticipant(p);
            EmitParticipants();
            var participant = Snapshot(p, false);
            ParticipantJoined?.Invoke(participant);
        };
        room.ParticipantDisconnected += (_, p) =>
        {
            DetachParticipant(p.Identity);
            EmitParticipants();
        };
        room.TrackSubscribed += OnTrackSubscribed;
        room.TrackUnsubscribed += OnTrackUnsubscribed;
        // Only the secondary camera needs unpublish handling here. Main cameras and other tracks
        // are cleaned up through TrackUnsubscribed.
        room.TrackUnpublished += (_, e) =>
        {
            if (e.Publication.Source != TrackSource.SourceCamera) return;
            if (!IsSecondaryCameraPublication(e.Publication)) return;
            var identity = e.Participant.Identity ?? "";
            if (identity.Length == 0) return;
            _pendingSecondaryCamera.TryRemove(identity, out var _);
            StopSecondaryCameraLoop(identity);
        };
        // Muting the secondary camera stops its reader and clears its picture without refreshing
        // the list. Main camera and microphone mutes only refresh the list.
        room.TrackMuted += (_, e) =>
        {
            if (e.Publication.Source == TrackSource.SourceCamera && IsSecondaryCameraPublication(e.Publication))
            {
                if (!string.IsNullOrEmpty(e.Participant.Identity))
                    StopSecondaryCameraLoop(e.Participant.Identity);
                return;
            }
            if (e.Publication.Source is TrackSource.SourceCamera or TrackSource.SourceMicrophone)
                EmitParticipants();
        };
        // An unmuted secondary camera is reattached only when a view exists for the participant.
        // For the main camera, re-arming the sink's first-frame callback, set in StartCameraLoop,
        // lets RemoteCameraFirstFrame fire again when pictures resume.
        room.TrackUnmuted += (_, e) =>
        {
            if (e.Publication.Source == TrackSource.SourceCamera)
            {
                if (IsSecondaryCameraPublication(e.Publication))
                {
                    var idSec = e.Participant.Identity;
                    if (!string.IsNullOrEmpty(idSec) && _cameraSinks.ContainsKey(idSec))
                        AttachPendingOrExistingSecondaryCamera(idSec!);
                    return;
                }
                var id = e.Participant.Identity;
                if (id != null && _cameraSinks.TryGetValue(id, out var sink)) sink.ArmFirstFrame();
                EmitParticipants();
                return;
            }
            if (e.Publication.Source == TrackSource.SourceMicrophone) EmitParticipants();
        };
        room.ParticipantMetadataChanged += (_, _) => EmitParticipants();
        room.ParticipantNameChanged += (_, _) => EmitParticipants();
        room.ParticipantAttributesChanged += (_, _) => EmitParticipants();
        // The speaker set is replaced inside the lock, and the list is emitted after leaving it,
        // because Snapshot takes the same lock.
        room.ActiveSpeakersChanged += (_, e) =>
        {
            lock (_speakingGate)
            {
                _speaking.Clear();
                foreach (var s in e.Speakers) if (!string.IsNullOrEmpty(s.Identity)) _speaking.Add(s.Identity!);
            }
            EmitParticipants();
        };
        // Quality events for remote participants are ignored; only the local link quality is
        // exposed.
        room.ConnectionQualityChanged += (_, e) =>
        {
            if (e.Participant.Identity != room.LocalParticipant.Identity) return;
            LocalNetworkQuality = e.Quality;
            LocalQualityChanged?.Invoke(e.Quality);
        };
        room.DataReceived += OnDataReceived;
        room.Reconnecting += (_, _) =>
        {
            _connected = false; // sends no-op while the transport resumes
            Reconnecting?.Invoke();
        };
        // The desired microphone state, which may have changed while offline, is reapplied to the
        // track. Camera capture is started again when the camera is meant to be on. The list is
        // refreshed, and existing screen shares are rescanned.
        room.Reconnected += (_, _) =>
        {
            _connected = true;
            _micHealth.Reset(Environment.TickCount64); // 重连不是"采集恢复"
            if (_micEnabled) _audioTrack?.Unmute();
            else _audioTrack?.Mute();

            if (_cameraEnabled && _camera != null)
            {
                try { _camera.Start(null); }
                catch (Exception ex)
                {
                    NordeLixLog.D("meeting camera: 重连后恢复采集失败 " + ex.Message);
                }
            }

            EmitParticipants();
            ScanExistingScreenShare(room); // share started mid-reconnect when observer was offline
            Reconnected?.Invoke();
        };
        // Local capture stops, speaker flags and every remote reader are dropped, and then a final
        // snapshot is attempted. A snapshot failure is only logged, so Disconnected is still
        // raised.
        room.Disconnected += (_, _) =>
        {
            _connected = false;
            StopLocalFeeds();
            lock (_speakingGate) _speaking.Clear();
            StopAllRemoteMedia();
            try { EmitParticipants(); } catch (Exception ex) { NordeLixLog.D("meeting: 断线快照失败 " + ex.Message); }
            Disconnected?.Invoke();
        };
    }

    /// <summary>
    /// 传输断开后停掉本地采集(摄像头/屏幕共享/共享声音)。
    /// </summary>
    private void StopLocalFeeds()
    {
        // Read before it is cleared so the log line shows whether a share was running.
        var wasSharing = _screenSending;
        try { _camera?.Stop(); } catch (Exception ex) { NordeLixLog.D("meeting camera: 断线停采集失败 " + ex.Message); }
        // Clearing the flag first makes the capture's ShouldCapture and the frame callbacks stop
        // forwarding at once. Nothing is unpublished or disposed here.
        _screenSending = false;
        try { _screenSendCts?.Cancel(); } catch { }
        try { _screenCapture?.Stop(); } catch (Exception ex) { NordeLixLog.D("meeting screen: 断线停采集失败 " + ex.Message); }
        try { _screenAudioCapture?.Stop(); } catch (Exception ex) { NordeLixLog.D("meeting screen audio: 断线停采集失败 " + ex.Message); }
        NordeLixLog.D($"meeting: 断线已停本端采集(camera={_camera != null} camEnabled={_cameraEnabled} sharing={wasSharing})");
    }

    /// <summary>
    /// The camera source is 640×480, matching the size requested from MeetingCameraCapture. Its
    /// track goes out with a single layer, since simulcast is off, at up to 800 kbps and 30 fps.
    /// Both publishes use the connection's lifetime token, so Dispose cancels a publish in flight.
    /// </summary>
    private async Task PublishLocalTracksAsync(LiveKit.Rtc.Room room)
    {
        // Camera and microphone tracks are always published; mute/unmute for privacy switch.
        _videoSource = new LiveKit.Rtc.VideoSource(640, 480);
        _videoTrack = LiveKit.Rtc.LocalVideoTrack.Create("camera", _videoSource);
        await room.LocalParticipant.PublishTrackAsync(_videoTrack, new LiveKit.Rtc.TrackPublishOptions
        {
            Source = TrackSource.SourceCamera,
            Simulcast = false,
            VideoEncoding = new LiveKit.Rtc.VideoEncodingOptions
            {
                MaxBitrate = 800_000,
                MaxFramerate = 30,
            },
        }, _lifetime!.Token).ConfigureAwait(false);
        _videoTrack.Mute(); // starts off

        // 48 kHz mono source fed by OnMicPcm after upsampling from 16 kHz; published at up to 24
        // kbps.
        _audioSource = new LiveKit.Rtc.AudioSource(48000, 1, 1000);
        _audioTrack = LiveKit.Rtc.LocalAudioTrack.Create("mic", _audioSource);
        await room.LocalParticipant.PublishTrackAsync(_audioTrack, new LiveKit.Rtc.TrackPublishOptions
        {
            Source = TrackSource.SourceMicrophone,
            AudioEncoding = new LiveKit.Rtc.AudioEncodingOptions { MaxBitrate = 24000 },
        }, _lifetime.Token).ConfigureAwait(false);
        // A microphone state chosen before connecting is honoured here.
        if (_micEnabled) _audioTrack.Unmute();
        else _audioTrack.Mute();

        // Metadata is sent only after both tracks exist; it announces role, camera, hand and
        // device state.
        await PublishMetadataAsync(force: true).ConfigureAwait(false);
    }

    /// <summary>
    /// False during reconnect, after disconnect and after Dispose.
    /// </summary>
    private bool CanReachRoom => _connected && !_disposed;

    // ---- controls ----

    public void SetMicEnabled(bool enabled)
    {
        // The flag is stored and reported even while the room is unreachable; Reconnected and
        // PublishLocalTracksAsync apply it to the track later.
        _micEnabled = enabled;
        _micHealth.SetMicEnabled(enabled, Environment.TickCount64);

        if (enabled)
        {
            var mic = _mic;
            // 采集没在跑就在后台重试一次;派发后再复核一次。
            if (mic != null && !mic.Running)
                System.Threading.Tasks.Task.Run(() =>
                {
                    // Checked again inside the task because another retry, or the capture itself,
                    // may have started it in the meantime.
                    if (mic.Running) return;
                    if (mic.Start(OnMicPcm, out var status))
                    {
                        NordeLixLog.D("meeting mic: 开麦时重试采集成功 " + status);
                        return;
                    }
                    NordeLixLog.D("meeting mic: 开麦时重试采集仍失败 " + status);
                    Error?.Invoke("麦克风打开失败:" + status);
                });
        }

        // Offline, only the flag changes; touching the track would reach a dead room.
        if (CanReachRoom)
        {
            if (enabled) _audioTrack?.Unmute();
            else _audioTrack?.Mute();
        }
        LocalMediaChanged?.Invoke(_micEnabled, _cameraEnabled);
    }

    /// <summary>
    /// 枚举当前可用的录音/播放设备,给「设备」页的下拉菜单用。
    /// </summary>
    public IReadOnlyList<NordeLix.Device> EnumerateDevices(NordeLix.DeviceType type)
    {
        // Other device types give an empty list, as does an enumeration failure.
        if (type is not (NordeLix.DeviceType.Microphone or NordeLix.DeviceType.Speaker))
            return Array.Empty<NordeLix.Device>();
        try
        {
            return WindowsAudioDevices.Enumerate(type)
                .Select(endpoint => new NordeLix.Device(endpoint.Id, endpoint.Name, type))
                .ToList();
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"meeting devices: 枚举 {type} 失败:{ex.Message}");
            return Array.Empty<NordeLix.Device>();
        }
    }

    /// <summary>
    /// 换掉麦克风采集用的录音设备,会议进行中立即生效。
    /// 会议没开时只记下选择,等下一次采集启动再用。
    /// </summary>
    public bool SetRecordingDevice(string? deviceId)
    {
        // Find validates the id first; an unknown id changes nothing and returns false.
        var endpoint = WindowsAudioDevices.Find(NordeLix.DeviceType.Microphone, deviceId);
        if (endpoint == null)
        {
            NordeLixLog.D("meeting devices: 录音设备不存在 " + deviceId);
            return false;
        }

        _recordingDeviceId = endpoint.Id;
        _recordingDeviceName = endpoint.Name;
        // Each selection takes a new version. If two quick selections produce versions 1 and 2,
        // the task for version 1 sees version 2 as current and returns without switching.
        var version = Interlocked.Increment(ref _recordingDeviceVersion);

        // Without a capture, only the choice is stored. With one, true is returned before the
        // switch finishes, and a failed switch is reported through Error.
        var mic = _mic;
        if (mic == null)
        {
            NordeLixLog.D("meeting devices: 已选择声音来源 " + endpoint.Name + "(采集启动时生效)");
            return true;
        }

        // 后台切换,不能卡住调用方。
        Task.Run(() =>
        {
            // 两次连点会把两个切换派出去;已经过期的那个让出来。
            lock (_recordingSwitchGate)
            {
                if (version != Volatile.Read(ref _recordingDeviceVersion)) return;
                if (mic.SwitchDevice(endpoint.Id, endpoint.Name, out var detail))
                {
                    // A successful switch is recorded as a capture restart, together with whether
                    // the mic ended up on its fallback.
                    _micHealth.MarkCaptureRestarted(mic.UsingFallback, Environment.TickCount64);
                    NordeLixLog.D("meeting devices: " + detail);
                }
                else
                {
                    NordeLixLog.D("meeting devices: " + detail);
                    Error?.Invoke("切换声音来源失败:" + detail);
                }
            }
        });
        return true;
    }
    /// <summary>
    /// Serializes device switches so two background switches never work on the capture at the same
    /// time.
    /// </summary>
    private readonly object _recordingSwitchGate = new();

    /// <summary>
    /// 把所选播放设备的端点 ID 解析到 waveOut 设备号;没选或解析不到时用系统默认。
    /// </summary>
    private uint PlaybackWaveOutDeviceId()
    {
        // uint.MaxValue is the waveOut WAVE_MAPPER id, which selects the system default device.
        if (string.IsNullOrEmpty(_playbackDeviceId)) return uint.MaxValue;

        var resolved = WindowsAudioDevices.ResolveWaveOutDeviceId(_playbackDeviceId, _playbackDeviceName);
        if (resolved is {} deviceId) return deviceId;

        NordeLixLog.D("meeting devices: 播放设备 " + (_playbackDeviceName ?? _playbackDeviceId) +
            " 无法映射到 waveOut,使用系统默认");
        return uint.MaxValue;
    }

    /// <summary>
    /// Unlike SetRecordingDevice, an endpoint with no waveOut mapping is refused, and the stored
    /// choice stays unchanged. Once mapped, the choice is stored before the live switch, so even if
    /// the switch fails it is still selected for the next player start.
    /// </summary>
    public bool SetPlaybackDevice(string? deviceId)
    {
        var endpoint = WindowsAudioDevices.Find(NordeLix.DeviceType.Speaker, deviceId);
        if (endpoint == null)
        {
            NordeLixLog.D("meeting devices: 播放设备不存在 " + deviceId);
            return false;
        }

        var mapped = WindowsAudioDevices.ResolveWaveOutDeviceId(endpoint.Id, endpoint.Name);
        if (mapped is not {} waveOutId)
        {
            NordeLixLog.D("meeting devices: 播放设备 " + endpoint.Name + " 无法映射到 waveOut,拒绝切换");
            return false;
        }
        _playbackDeviceId = endpoint.Id;
        _playbackDeviceName = endpoint.Name;

        var player = _audioPlayer;
        if (player == null)
        {
            NordeLixLog.D("meeting devices: 已选择外放声音 " + endpoint.Name + "(播放器启动时生效)");
            return true;
        }
        if (!player.SwitchDevice(waveOutId))
        {
            NordeLixLog.D("meeting devices: 切换外放声音失败 " + player.LastError);
            Error?.Invoke("切换外放声音失败:" + player.LastError);
            return false;
        }
        NordeLixLog.D($"meeting devices: 外放声音 → {endpoint.Name}(waveOut {waveOutId})");
        return true;
    }

    /// <summary>
    /// A request for the current state returns at once without republishing metadata. Turning the
    /// camera on while unreachable is refused but still raises LocalMediaChanged, so a UI toggle
    /// that flipped early snaps back. Turning it off works offline too: capture stops, and the
    /// track is muted only when the room is reachable.
    /// </summary>
    public void SetCameraEnabled(bool enabled)
    {
        if (enabled == _cameraEnabled) return;
        if (enabled && !CanReachRoom)
        {
            NordeLixLog.D("meeting camera: 连接已断开,拒绝开摄像头(避免向死房间发 FFI 请求)");
            LocalMediaChanged?.Invoke(_micEnabled, _cameraEnabled);
            return;
        }

        _cameraEnabled = enabled;
        if (enabled)
        {
            // In standby, capture and preview run but the published track stays muted.
            if (_standby) _videoTrack?.Mute();
            else _videoTrack?.Unmute();
            // Taken from ServerNowMs so camAt is on the server's clock, not this machine's.
            _cameraOnAt = ServerNowMs();
            StartCameraCapture();
        }
        else
        {
            _camera?.Stop();
            if (CanReachRoom) _videoTrack?.Mute();
            _cameraOnAt = 0;
        }
        _ = PublishMetadataAsync();
        LocalMediaChanged?.Invoke(_micEnabled, _cameraEnabled);
    }

    public bool CycleCamera() => false;

    /// <summary>
    /// The preset is applied and warmed up here; OnCameraFrame then runs each frame through
    /// Process.
    /// </summary>
    public void SetVirtualBackground(string preset)
    {
        _virtualBackground.SetPreset(preset);
        _virtualBackground.WarmUp();
    }

    public void RefreshVirtualBackgroundImage() => _virtualBackground.RefreshBackground();

    /// <summary>
    /// Same-state calls are ignored. The track is muted or unmuted only while the camera is on and
    /// the room is reachable, but metadata is republished either way; standby is published only
    /// when combined with camOn.
    /// </summary>
    public void SetStandby(bool standby)
    {
        if (_standby == standby) return;
        _standby = standby;
        if (_cameraEnabled && CanReachRoom)
        {
            if (_standby) _videoTrack?.Mute();
            else _videoTrack?.Unmute();
        }
        _ = PublishMetadataAsync();
    }

    // ---- local video rendering ----

    public void SetupLocalView(nint hwnd, bool cover = false)
    {
        // A zero handle goes to SetHwnd instead of being added as another target.
        if (hwnd == nint.Zero)
        {
            _localSink.SetHwnd(IntPtr.Zero);
            return;
        }
        _localSink.AddHwnd(hwnd, cover);
    }

    public void TeardownLocalView(nint hwnd) => _localSink.RemoveHwnd(hwnd);

    /// <summary>
    /// Black-picture tracking is reset so a new camera session starts with a clean run. Failures
    /// reported by the capture are raised through Error with its message.
    /// </summary>
    private void StartCameraCapture()
    {
        _cameraBlackSinceMs = 0;
        _cameraFrameSeq = 0;

        var capture = new MeetingCameraCapture(640, 480, 30);
        _camera = capture;
        capture.Failed += msg => Error?.Invoke("摄像头打开失败:" + msg);
        capture.Frame += OnCameraFrame;
        capture.Start(null);
    }

    /// <summary>
    /// Frames are dropped while the camera is off or the room is unreachable, so neither the
    /// preview nor the source gets pictures then. Brightness is measured before the virtual
    /// background replaces pixels, so it reflects the real camera picture.
    /// </summary>
    private void OnCameraFrame(byte[] bgra, int width, int height, int stride)
    {
        if (!_cameraEnabled || !CanReachRoom) return;
        try
        {
            TrackCameraBrightness(bgra, width, height, stride);

            bgra = _virtualBackground.Process(bgra, width, height, stride);

            var frame = LiveKit.Rtc.VideoFrame.Create(width, height, VideoBufferType.Bgra);
            // The copy length is the smaller of the two buffers, so a processed buffer of a
            // different size cannot overrun the native frame.
            bgra.AsSpan(0, Math.Min(bgra.Length, frame.DataMutable.Length)).CopyTo(frame.DataMutable);

            // The same buffer is sent to the room and pushed to the local preview.
            _videoSource?.CaptureFrame(frame, Interlocked.Increment(ref _videoPts) * 1_000_000L / 30L);
            _localSink.PushBgra(bgra, width, height, stride);
        }
        catch (Exception ex)
        {
            Error?.Invoke("摄像头帧处理失败:" + ex.Message);
        }
    }

    // Samples every 30th frame and logs when the picture stays black.
    private void TrackCameraBrightness(byte[] bgra, int width, int height, int stride)
    {
        // At 30 fps this samples about once per second.
        if (Interlocked.Increment(ref _cameraFrameSeq) % 30 != 0) return;
        var mean = CameraFrameHealth.SampleLuma(bgra, width, height, stride);
        // A negative mean means no usable sample; the black-run state is left as it was.
        if (mean < 0) return;

        var now = Environment.TickCount64;
        if (!CameraFrameHealth.IsBlack(mean))
        {
            if (_cameraBlackSinceMs != 0)
                NordeLixLog.D($"camera: 画面恢复(mean={mean:0.0}/255)");
            _cameraBlackSinceMs = 0;
            return;
        }

        // Worked example: a first black sample at tick 10,000 starts the run. The first sample
        // with at least 3,000 ms of black logs (e.g. at 13,000), and further logs wait 120,000 ms.
        // A bright sample ends the run, but the last-log time keeps throttling.
        if (_cameraBlackSinceMs == 0) _cameraBlackSinceMs = now;
        var blackFor = now - _cameraBlackSinceMs;
        if (blackFor < 3000) return;
        if (_cameraBlackLastLogMs != 0 && now - _cameraBlackLastLogMs < 120_000) return;
        _cameraBlackLastLogMs = now;
        NordeLixLog.D($"camera: 画面持续 {blackFor / 1000d:0.0}s 全黑(mean={mean:0.0}/255,阈值 12)" +
                      " —— 检查摄像头物理快门/镜头遮挡/Windows 相机隐私设置(采集与发布链路本身是通的)");
    }

    /// <summary>
    /// Every frame reaches the health tracker before the mute check, so health data reflects
    /// capture even while muted. Audio arrives as 16 kHz PCM16 and goes through echo processing
    /// before upsampling. For example, 160 samples (10 ms) become 480 samples in one 48 kHz mono
    /// frame.
    /// </summary>
    private void OnMicPcm(byte[] pcm16k)
    {
        _micHealth.OnFrame(pcm16k, Environment.TickCount64);
        if (!_micEnabled || !CanReachRoom) return;
        try
        {
            _apm?.ProcessCapture(pcm16k, 16000);
            var pcm48 = Resample16To48(pcm16k);
            // The byte count halves into 16-bit samples; with one channel, samples per channel
            // equals the array length.
            var samples = new short[pcm48.Length / 2];
            Buffer.BlockCopy(pcm48, 0, samples, 0, pcm48.Length);
            _audioSource?.CaptureFrame(new LiveKit.Rtc.AudioFrame(samples, 48000, 1, samples.Length, null));
        }
        catch (Exception ex)
        {
            Error?.Invoke("麦克风帧处理失败:" + ex.Message);
        }
    }

    // ---- remote camera rendering ----

    public void SetupCameraView(string identity, nint hwnd, bool cover = false)
    {
        // Views can appear before or after their track. A pending track left by OnTrackSubscribed
        // starts here; otherwise the room is scanned for an already-subscribed camera. The
        // secondary camera is attached in either case.
        _cameraSinks.GetOrAdd(identity, _ => new HwndVideoSink()).AddHwnd(hwnd, cover);
        ApplyExistingCameraQualityLow(identity);
        if (_pendingCamera.TryRemove(identity, out var pending))
            StartCameraLoop(identity, pending.Track);
        else
            AttachExistingMainCamera(identity);
        AttachPendingOrExistingSecondaryCamera(identity);
    }

    /// <summary>
    /// Covers a view that mounts after its track was subscribed but left no pending entry. Only the
    /// first main camera publication of the identity is used. An unsubscribed one is re-subscribed,
    /// and its reader then starts from OnTrackSubscribed once the track arrives. The closing log
    /// fires only when no matching participant had a main camera publication.
    /// </summary>
    private void AttachExistingMainCamera(string identity)
    {
        var room = _room;
        if (room == null) return;
        foreach (var participant in room.RemoteParticipants.Values)
        {
            if (!string.Equals(participant.Identity, identity, StringComparison.Ordinal)) continue;
            foreach (var publication in participant.TrackPublications.Values)
            {
                if (publication.Source != TrackSource.SourceCamera || IsSecondaryCameraPublication(publication)) continue;
                ApplyRemoteCameraQualityLow(publication);
                if (publication is LiveKit.Rtc.RemoteTrackPublication remote && !remote.IsSubscribed)
                {
                    NordeLixLog.D("meeting video: 渲染面重新挂载,补订阅远端相机 identity=" + identity);
                    remote.SetSubscribed(true);
                }
                if (publication.Track is LiveKit.Rtc.RemoteTrack track)
                    StartCameraLoop(identity, track);
                return;
            }
        }
        NordeLixLog.D($"meeting video: 渲染面挂载扫描未命中远端相机 identity={identity} participants={room.RemoteParticipants.Count}");
    }

    /// <summary>
    /// Requires the feature to be on, no secondary reader running and a view for the identity. A
    /// pending track is used first; otherwise the room is scanned the same way as for the main
    /// camera.
    /// </summary>
    private void AttachPendingOrExistingSecondaryCamera(string identity)
    {
        if (!_secondaryCameraEnabled) return;
        if (_secondaryCameraLoops.ContainsKey(identity)) return;
        if (!_cameraSinks.ContainsKey(identity)) return;
        if (_pendingSecondaryCamera.TryRemove(identity, out var pending))
        {
            StartSecondaryCameraLoop(identity, pending.Track);
            return;
        }

        var room = _room;
        if (room == null) return;
        foreach (var participant in room.RemoteParticipants.Values)
        {
            if (!string.Equals(participant.Identity, identity, StringComparison.Ordinal)) continue;
            foreach (var publication in participant.TrackPublications.Values)
            {
                if (publication.Source != TrackSource.SourceCamera || !IsSecondaryCameraPublication(publication)) continue;
                ApplyRemoteCameraQualityLow(publication);
                if (publication is LiveKit.Rtc.RemoteTrackPublication remote && !remote.IsSubscribed)
                {
                    NordeLixLog.D("meeting video: 渲染面挂载后补订阅远端副摄 identity=" + identity);
                    remote.SetSubscribed(true);
                }
                if (publication.Track is LiveKit.Rtc.RemoteTrack track)
                    StartSecondaryCameraLoop(identity, track);
                return;
            }
        }
    }

    /// <summary>
    /// Ordinal name match; a camera publication with any other name counts as a main camera.
    /// </summary>
    private static bool IsSecondaryCameraPublication(LiveKit.Rtc.TrackPublication publication) =>
        string.Equals(publication.Name, SecondaryCameraTrackName, StringComparison.Ordinal);

    /// <summary>
    /// The reader runs on the thread pool, pulls frames that the SDK converts to BGRA and pushes
    /// them into the sink's secondary slot. It ends on cancellation, on a null event at stream end,
    /// or on an error. Stride is width × 4 because the stream delivers tightly packed BGRA.
    /// </summary>
    private void StartSecondaryCameraLoop(string identity, LiveKit.Rtc.RemoteTrack track)
    {
        if (!_secondaryCameraEnabled) return;
        if (_secondaryCameraLoops.ContainsKey(identity)) return;
        var sink = _cameraSinks.GetOrAdd(identity, _ => new HwndVideoSink());
        var cts = new CancellationTokenSource();
        _secondaryCameraLoops[identity] = cts;
        NordeLixLog.D("meeting video: 远端副摄读流开始 identity=" + identity);
        Task.Run(async () =>
        {
            try
            {
                using var stream = LiveKit.Rtc.VideoStream.FromTrack(track, VideoBufferType.Bgra, 0);
                while (!cts.IsCancellationRequested)
                {
                    var ev = await stream.ReadAsync(cts.Token).ConfigureAwait(false);
                    if (ev is not { } frameEvent) break;
                    var frame = frameEvent.Frame;
                    sink.PushBgraSecondary(frame.DataBytes, frame.Width, frame.Height, frame.Width * 4);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                NordeLixLog.D($"meeting video: 远端副摄读流失败 identity={identity} {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // The entry is removed and the picture cleared only while the entry still holds
                // this loop's source. A newer reader started for the same identity after a stop
                // therefore keeps its own entry.
                if (_secondaryCameraLoops.TryGetValue(identity, out var current) && ReferenceEquals(current, cts))
                {
                    _secondaryCameraLoops.TryRemove(identity, out _);
                    sink.ClearSecondary();
                }
            }
        });
    }

    /// <summary>
    /// The picture is cleared at once rather than waiting for the reader's finally block.
    /// </summary>
    private void StopSecondaryCameraLoop(string identity)
    {
        if (_secondaryCameraLoops.TryRemove(identity, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
        if (_cameraSinks.TryGetValue(identity, out var sink))
            sink.ClearSecondary();
    }

    /// <summary>
    /// Turning the preference on sends a LOW request for every camera publication in the room now,
    /// main and secondary alike. Turning it off sends no request.
    /// </summary>
    public void SetPreferRemoteLow(bool enabled)
    {
        _preferRemoteLow = enabled;
        if (!enabled) return;
        var room = _room;
        if (room == null) return;
        foreach (var participant in room.RemoteParticipants.Values)
            foreach (var publication in participant.TrackPublications.Values)
                if (publication.Source == TrackSource.SourceCamera)
                    ApplyRemoteCameraQualityLow(publication);
    }

    /// <summary>
    /// Per-identity version used when a view mounts; it does nothing unless the preference is on.
    /// </summary>
    private void ApplyExistingCameraQualityLow(string identity)
    {
        if (!_preferRemoteLow) return;
        var room = _room;
        if (room == null) return;
        foreach (var participant in room.RemoteParticipants.Values)
        {
            if (!string.Equals(participant.Identity, identity, StringComparison.Ordinal)) continue;
            foreach (var publication in participant.TrackPublications.Values)
                if (publication.Source == TrackSource.SourceCamera)
                    ApplyRemoteCameraQualityLow(publication);
            return;
        }
    }

    /// <summary>
    /// Receive quality is set by a raw FFI request that needs the publication's native handle. The
    /// method returns quietly when the reflected property is missing or the handle is invalid; any
    /// other failure is logged.
    /// </summary>
    private void ApplyRemoteCameraQualityLow(LiveKit.Rtc.TrackPublication publication)
    {
        if (!_preferRemoteLow || !CanReachRoom) return;
        try
        {
            if (PublicationHandleProperty?.GetValue(publication) is not LiveKit.Rtc.Internal.FfiHandle handle || handle.IsInvalid)
                return;
            LiveKit.Rtc.Internal.FfiClient.Instance.SendRequest(new FfiRequest
            {
                SetRemoteTrackPublicationQuality = new SetRemoteTrackPublicationQualityRequest
                {
                    TrackPublicationHandle = handle.HandleId,
                    Quality = VideoQuality.Low,
                },
            });
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting video: 远端相机接收层设 LOW 失败 " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Debug text such as "local:live:t1:f120|42:read:t2:f300": t is the window target count, f is
    /// the sink frame sequence, and read or idle tells whether a main camera reader is running.
    /// </summary>
    public string CameraViewDebug()
    {
        var parts = new List<string>
        {
            $"local:{(_localSink.Muted ? "muted" : "live")}:t{_localSink.TargetCount}:f{_localSink.FrameSeq}",
        };
        foreach (var pair in _cameraSinks)
            parts.Add($"{pair.Key}:{(_cameraLoops.ContainsKey(pair.Key) ? "read" : "idle")}:t{pair.Value.TargetCount}:f{pair.Value.FrameSeq}");
        return string.Join("|", parts);
    }

    /// <summary>
    /// Removes one window. The full teardown runs only when no window is left for the identity.
    /// </summary>
    public void TeardownCameraView(string identity, nint hwnd)
    {
        if (!_cameraSinks.TryGetValue(identity, out var sink)) return;
        sink.RemoveHwnd(hwnd);
        if (sink.HasHwnd) return;
        TeardownCameraView(identity);
    }

    /// <summary>
    /// Cancels the main reader, drops the pending secondary track, stops the secondary reader and
    /// disposes the sink. A later view setup then rebuilds everything from room state.
    /// </summary>
    public void TeardownCameraView(string identity)
    {
        if (_cameraLoops.TryRemove(identity, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
        _pendingSecondaryCamera.TryRemove(identity, out var _);
        StopSecondaryCameraLoop(identity);
        if (_cameraSinks.TryRemove(identity, out var sink))
            sink.Dispose();
    }

    /// <summary>
    /// Muting only flags the sink; readers keep running. Unmuting re-subscribes an unsubscribed
    /// main camera and starts a reader if none runs; StartCameraLoop returns at once when one
    /// already does.
    /// </summary>
    public void SetCameraViewMuted(string identity, bool muted)
    {
        if (_cameraSinks.TryGetValue(identity, out var sink))
            sink.Muted = muted;
        if (muted) return;

        var room = _room;
        if (room != null)
        {
            foreach (var participant in room.RemoteParticipants.Values)
            {
                if (!string.Equals(participant.Identity, identity, StringComparison.Ordinal)) continue;
                foreach (var publication in participant.TrackPublications.Values)
                {
                    if (publication.Source != TrackSource.SourceCamera || IsSecondaryCameraPublication(publication)) continue;
                    ApplyRemoteCameraQualityLow(publication);
                    if (publication is LiveKit.Rtc.RemoteTrackPublication remote && !remote.IsSubscribed)
                    {
                        NordeLixLog.D("meeting video: 恢复接收补订阅远端相机 identity=" + identity);
                        remote.SetSubscribed(true);
                    }
                    if (publication.Track is LiveKit.Rtc.RemoteTrack track)
                        StartCameraLoop(identity, track);
                    break;
                }
                break;
            }
        }
        AttachPendingOrExistingSecondaryCamera(identity);
    }

    /// <summary>
    /// An existing reader for the identity blocks a new one. The first-frame callback is armed
    /// before reading starts, so RemoteCameraFirstFrame reports this track's first picture. This
    /// reader leaves its dictionary entry when it ends; TeardownCameraView and OnTrackUnsubscribed
    /// remove it.
    /// </summary>
    private void StartCameraLoop(string identity, LiveKit.Rtc.RemoteTrack track)
    {
        if (_cameraLoops.ContainsKey(identity)) return;
        var sink = _cameraSinks.GetOrAdd(identity, _ => new HwndVideoSink());
        sink.ArmFirstFrame();
        sink.OnFirstFrame = () => RemoteCameraFirstFrame?.Invoke(identity);
        var cts = new CancellationTokenSource();
        _cameraLoops[identity] = cts;
        Task.Run(async () =>
        {
            try
            {
                using var stream = LiveKit.Rtc.VideoStream.FromTrack(track, VideoBufferType.Bgra, 0);
                while (!cts.IsCancellationRequested)
                {
                    var ev = await stream.ReadAsync(cts.Token).ConfigureAwait(false);
                    if (ev is not { } frameEvent) break;
                    var frame = frameEvent.Frame;
                    sink.PushBgra(frame.DataBytes, frame.Width, frame.Height, frame.Width * 4);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                NordeLixLog.D("meeting video: 远端相机读流失败 " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    // ---- remote screen share ----

    public void SetupScreenView(nint hwnd)
    {
        // The handle is kept for later zoom and pointer calls. If a remote share is already
        // attached, its reader starts now.
        _screenHwnd = hwnd;
        _screenSink.SetHwnd(hwnd);
        _screenSink.EnablePointerInput(hwnd, true);
        if (_remoteScreenTrack != null) StartRemoteScreenLoop();
    }

    public void SetScreenZoom(double zoom, double panX, double panY) =>
        _screenSink.SetZoom(_screenHwnd, zoom, panX, panY);

    /// <summary>
    /// Stops the video and audio readers and forgets the remote track, which raises
    /// RemoteScreenChanged with false.
    /// </summary>
    public void TeardownScreenView() => StopRemoteScreenLoop();

    /// <summary>
    /// Stops at the first screen-share publication that has a subscribed track. Used after
    /// connecting and after a reconnect.
    /// </summary>
    private void ScanExistingScreenShare(LiveKit.Rtc.Room room)
    {
        foreach (var participant in room.RemoteParticipants.Values)
        {
            foreach (var publication in participant.TrackPublications.Values)
            {
                if (publication.Source == TrackSource.SourceScreenshare &&
                    publication.Track is LiveKit.Rtc.RemoteTrack track)
                {
                    AttachRemoteScreen(participant.Identity, track);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// A different track cancels the old reader; the same track keeps it. The reader starts only if
    /// there is a window or a frame subscriber; otherwise SetupScreenView starts it later.
    /// RemoteScreenChanged(true) is raised on every call, even for the same track.
    /// </summary>
    private void AttachRemoteScreen(string identity, LiveKit.Rtc.RemoteTrack track)
    {
        if (!ReferenceEquals(_remoteScreenTrack, track)) CancelRemoteScreenLoop();
        _remoteScreenTrack = track;
        _remoteScreenIdentity = identity;
        if (_screenSink.HasHwnd || RemoteScreenFrame != null) StartRemoteScreenLoop();
        RemoteScreenChanged?.Invoke(identity, true);
    }

    private void StartRemoteScreenLoop()
    {
        var track = _remoteScreenTrack;
        if (track == null) return;
        if (!_screenSink.HasHwnd && RemoteScreenFrame == null) return;
        var running = _remoteScreenLoop;
        // A running, uncancelled reader is kept; a cancelled one is replaced.
        if (running != null && !running.IsCancellationRequested) return;
        CancelRemoteScreenLoop();
        var cts = new CancellationTokenSource();
        _remoteScreenLoop = cts;
        Task.Run(async () =>
        {
            try
            {
                using var stream = LiveKit.Rtc.VideoStream.FromTrack(track, VideoBufferType.Bgra, 0);
                int lastW = 0, lastH = 0;
                while (!cts.IsCancellationRequested)
                {
                    var ev = await stream.ReadAsync(cts.Token).ConfigureAwait(false);
                    if (ev is not { } frameEvent) break;
                    var frame = frameEvent.Frame;
                    // The size event fires only when the dimensions change, including for the
                    // first frame.
                    if (frame.Width != lastW || frame.Height != lastH)
                    {
                        lastW = frame.Width;
                        lastH = frame.Height;
                        RemoteScreenSizeChanged?.Invoke(lastW, lastH);
                    }
                    // Frames go to the window sink only while it has a window; the raw event gets
                    // them regardless.
                    if (_screenSink.HasHwnd)
                        _screenSink.PushBgra(frame.DataBytes, frame.Width, frame.Height, frame.Width * 4);
                    RemoteScreenFrame?.Invoke(frame.DataBytes, frame.Width, frame.Height);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                NordeLixLog.D("meeting screen: 远端共享读流失败 " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Cancelling a source that is already disposed or cancelled is tolerated.
    /// </summary>
    private void CancelRemoteScreenLoop()
    {
        if (_remoteScreenLoop != null)
        {
            try { _remoteScreenLoop.Cancel(); } catch { }
        }
        _remoteScreenLoop = null;
    }

    /// <summary>
    /// Reads at 48 kHz mono. Chunks shorter than one sample are skipped. Each chunk feeds both echo
    /// processors' reverse input before it is raised. On exit the field is cleared only if it still
    /// refers to this reader.
    /// </summary>
    private void StartRemoteScreenAudioLoop(LiveKit.Rtc.RemoteTrack track)
    {
        var running = _remoteScreenAudioLoop;
        if (running != null && !running.IsCancellationRequested) return;
        CancelRemoteScreenAudioLoop();
        var cts = new CancellationTokenSource();
        _remoteScreenAudioLoop = cts;
        Task.Run(async () =>
        {
            try
            {
                using var stream = LiveKit.Rtc.AudioStream.FromTrack(track, 48000u, 1u, null, 0, null, null);
                while (!cts.IsCancellationRequested)
                {
                    var ev = await stream.ReadAsync(cts.Token).ConfigureAwait(false);
                    if (ev is not { } frameEvent) break;
                    var pcm = frameEvent.Frame.DataBytes.ToArray();
                    if (pcm.Length < 2) continue;
                    _apm?.ProcessReverse(pcm, 48000);
                    _screenApm?.ProcessReverse(pcm, 48000);
                    RemoteScreenAudioReceived?.Invoke(pcm, 48000, 1);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                NordeLixLog.D("meeting screen: 远端共享声音读流失败 " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                if (ReferenceEquals(_remoteScreenAudioLoop, cts)) _remoteScreenAudioLoop = null;
            }
        });
    }

    /// <summary>
    /// The field is nulled before cancelling, so a concurrent start sees no running reader.
    /// </summary>
    private void CancelRemoteScreenAudioLoop()
    {
        var cts = _remoteScreenAudioLoop;
        _remoteScreenAudioLoop = null;
        if (cts != null)
        {
            try { cts.Cancel(); } catch { }
        }
    }

    /// <summary>
    /// Pointer input is disabled and zoom reset to 1 with no pan. RemoteScreenChanged(false) is
    /// raised only when an identity was attached, so repeated calls raise it once.
    /// </summary>
    private void StopRemoteScreenLoop()
    {
        CancelRemoteScreenLoop();
        CancelRemoteScreenAudioLoop();
        _remoteScreenTrack = null;
        _screenSink.EnablePointerInput(_screenHwnd, false);
        _screenSink.SetZoom(_screenHwnd, 1d, 0d, 0d);
        if (_remoteScreenIdentity.Length > 0)
        {
            var identity = _remoteScreenIdentity;
            _remoteScreenIdentity = "";
            RemoteScreenChanged?.Invoke(identity, false);
        }
    }

    // ---- local screen share ----

    public async Task StartScreenShareAsync(nint windowId, nint displayId, bool audio,
        int maxWidth = 1920, int maxHeight = 1080, int fps = 15, int maxBitrate = 3_000_000,
        GraphicsCaptureItem? presetItem = null)
    {
        // Throws when not connected. Any previous share is stopped first, so at most one capture
        // and track pair exists.
        if (!_connected || _room == null)
            throw new InvalidOperationException("未进入会议,无法共享屏幕");
        StopScreenShare();

        var capture = new Win32ScreenCapture();
        GraphicsCaptureItem item;
        int srcW, srcH;
        // A single window is captured as a crop of its monitor.
        var regionMode = windowId != nint.Zero && presetItem == null;
        var monitorRect = default(Win32.RECT);
        var windowRect = default(Win32.RECT);
        var regionMonitor = nint.Zero;
        try
        {
            if (regionMode)
            {
                // Region geometry is checked up front; a minimized, hidden, cloaked or tiny window
                // fails the start.
                if (!TryGetRegionGeometry(windowId, out var monitor, out monitorRect, out windowRect))
                    throw new InvalidOperationException("无法获取共享窗口的区域(窗口可能已关闭)");
                regionMonitor = monitor;
                // The item is created on the capture's own thread, as every item here is. The
                // published size comes from the window rectangle, not from the monitor.
                item = capture.InvokeOnCaptureThread(() =>
                {
                    var created = Win32ScreenCapture.CreateItemForMonitor(monitor);
                    return (created, created.Size.Width, created.Size.Height);
                }).Item1;
                srcW = windowRect.Width;
                srcH = windowRect.Height;
            }
            else
            {
                (item, srcW, srcH) = CreateCaptureItem(capture, windowId, displayId, presetItem);
            }
        }
        catch
        {
            // The capture is not yet stored in any field, so it is released here before
            // rethrowing.
            capture.Dispose();
            throw;
        }

        // Downscale only, keeping the aspect ratio, with even dimensions. For example, 2560×1440
        // limited to 1920×1080 gives scale 0.75 and 1920×1080; a 1001×701 window at scale 1 gives
        // 1000×700.
        var scale = Math.Min(1d, Math.Min((double)maxWidth / Math.Max(1, srcW), (double)maxHeight / Math.Max(1, srcH)));
        var pubW = Math.Max(2, (int)Math.Round(srcW * scale) / 2 * 2);
        var pubH = Math.Max(2, (int)Math.Round(srcH * scale) / 2 * 2);
        // A null crop means less than 16 pixels of the window lie on its monitor in at least one
        // direction.
        System.Windows.Int32Rect? crop = regionMode ? CropFor(windowRect, monitorRect) : null;
        if (regionMode && crop == null)
        {
            capture.Dispose();
            throw new InvalidOperationException("共享窗口当前不可见(可能已最小化或移出屏幕)");
        }

        var source = new LiveKit.Rtc.VideoSource(pubW, pubH);
        _screenPubW = pubW;
        _screenPubH = pubH;
        var track = LiveKit.Rtc.LocalVideoTrack.Create("screen", source);
        var cts = new CancellationTokenSource();
        int generation;
        int pollerRevision;
        // All share state is set in one lock so frame and poller callbacks see either the old
        // share or the new one, never a mix. The revision and generation taken here bind the
        // callbacks below to this share.
        lock (_screenGate)
        {
            _screenCapture = capture;
            _screenSource = source;
            _screenTrack = track;
            _screenSending = true;
            _screenSendCts = cts;
            _screenFrame = null;
            _screenFrameWidth = 0;
            _screenFrameHeight = 0;
            _screenRegionMode = regionMode;
            _screenMonitorRect = monitorRect;
            _screenCrop = crop;
            _screenWindowId = windowId;
            _screenMonitor = regionMode ? regionMonitor : nint.Zero;
            _screenWindowRect = regionMode ? windowRect : null;
            _screenRestarting = false;
            _screenShareRevision++;
            pollerRevision = _screenShareRevision;
            generation = ++_screenCaptureGeneration;
        }

        // The capture asks this before producing frames, so it stops once a stop or disconnect
        // clears the flag.
        capture.ShouldCapture = () => _screenSending;
        // The generation captured here lets OnScreenFrame drop frames after a restart or stop.
        capture.OnFrame = (bgra, w, h, stride) => OnScreenFrame(generation, bgra, w, h, stride);
        capture.OnCaptureIssue = issue =>
        {
            if (IsCurrentScreenFrameGeneration(generation)) ScreenShareHealth?.Invoke(issue);
        };

        try
        {
            // A picked item is started directly; other items get a new Direct3D device.
            if (presetItem != null)
            {
                capture.StartFromPickerItem(item, true);
            }
            else
            {
                var (device, d3dDevice) = Win32ScreenCapture.CreateDevice();
                capture.Start(item, device, d3dDevice, true);
            }
        }
        catch
        {
            // StopScreenShare releases the capture and clears everything set above.
            StopScreenShare();
            throw;
        }

        // Any window share gets a poller, including non-region ones. In that case UpdateScreenCrop
        // returns at once, but ScreenShareWindowFrame is still raised.
        if (windowId != nint.Zero)
        {
            var poller = new WindowGeometryPoller(windowId);
            poller.OnGeometryChanged = frame =>
            {
                if (!IsCurrentScreenShare(pollerRevision)) return;
                UpdateScreenCrop(frame, pollerRevision);
                if (!IsCurrentScreenShare(pollerRevision)) return;
                // The rectangle is turned into x, y, width and height with negative sizes clamped
                // to 0; a missing frame is passed on as null.
                ScreenShareWindowFrame?.Invoke(frame is { } r
                    ? new System.Windows.Int32Rect(r.Left, r.Top, Math.Max(0, r.Right - r.Left), Math.Max(0, r.Bottom - r.Top))
                    : null);
            };
            lock (_screenGate) _screenGeometry = poller;
        }

        try
        {
            // The share token is used here, so a StopScreenShare during publishing cancels the
            // await. The catch below then runs StopScreenShare again, which finds nothing left and
            // raises no event. Resolution is kept while the encoder degrades.
            var publication = await _room.LocalParticipant.PublishTrackAsync(track, new LiveKit.Rtc.TrackPublishOptions
            {
                Source = TrackSource.SourceScreenshare,
                Simulcast = false,
                DegradationPreference = DegradationPreference.MaintainResolution,
                VideoEncoding = new LiveKit.Rtc.VideoEncodingOptions
                {
                    MaxBitrate = (uint)maxBitrate,
                    MaxFramerate = (uint)fps,
                },
            }, cts.Token).ConfigureAwait(false);
            // The sid is stored so StopScreenShare can unpublish the track.
            lock (_screenGate) _screenSid = publication.Sid;

            // Screen audio gets its own echo processor and a 64 kbps track, published before
            // loopback capture starts.
            if (audio)
            {
                _screenApm = new MeetingApm();
                _screenApm.Start();
                _screenAudioSource = new LiveKit.Rtc.AudioSource(48000, 1, 1000);
                _screenAudioTrack = LiveKit.Rtc.LocalAudioTrack.Create("screen-audio", _screenAudioSource);
                var audioPublication = await _room.LocalParticipant.PublishTrackAsync(_screenAudioTrack, new LiveKit.Rtc.TrackPublishOptions
                {
                    Source = TrackSource.SourceScreenshareAudio,
                    AudioEncoding = new LiveKit.Rtc.AudioEncodingOptions { MaxBitrate = 64000 },
                }, cts.Token).ConfigureAwait(false);
                lock (_screenGate) _screenAudioSid = audioPublication.Sid;

                var audioSource = _screenAudioSource;
                _screenAudioCapture = new WasapiLoopbackCapture();
                // Loopback frames are dropped once sharing stops. Echo processing runs only at 48
                // kHz. The sample count is bytes / 2 and the frame is sent as one channel.
                // Exceptions are swallowed so the capture callback keeps running.
                _screenAudioCapture.OnAudioFrame += (pcm, sampleRate, channels, ptsUs) =>
                {
                    if (!_screenSending) return;
                    try
                    {
                        if (sampleRate == 48000) _screenApm?.ProcessCapture(pcm, 48000);
                        var samples = pcm.Length / 2;
                        if (samples > 0)
                            audioSource.CaptureFrame(new LiveKit.Rtc.AudioFrame(pcm, sampleRate, 1, samples, null));
                    }
                    catch { }
                };
            }
            // Null when no audio was requested; otherwise loopback starts only after its track is
            // published.
            _screenAudioCapture?.Start();
            LocalScreenShareChanged?.Invoke(true);
            NordeLixLog.D($"meeting screen: 已发布 {pubW}x{pubH}@{fps} sid={_screenSid}");
        }
        catch
        {
            StopScreenShare();
            throw;
        }
    }

    /// <summary>
    /// Runs on the capture thread. It checks the generation under the lock, picks the crop, crops
    /// or scales into the scratch buffer, copies into the reused native frame and stamps it with
    /// wall-clock microseconds. A frame that arrives while another is still being converted is
    /// dropped rather than queued.
    /// </summary>
    private void OnScreenFrame(int generation, byte[] bgra, int width, int height, int stride)
    {
        if (!_screenSending) return;
        if (Interlocked.CompareExchange(ref _screenFrameBusy, 1, 0) != 0) return;
        try
        {
            var source = _screenSource;
            if (source == null) return;
            // After a stop has zeroed the published size, the captured size is used.
            var pubW = _screenPubW > 0 ? _screenPubW : width;
            var pubH = _screenPubH > 0 ? _screenPubH : height;
            bool region;
            var crop = default(System.Windows.Int32Rect);
            lock (_screenGate)
            {
                if (generation != _screenCaptureGeneration) return;
                region = _screenRegionMode;
                if (region)
                {
                    // Region frames are dropped while capture moves to another monitor.
                    if (_screenRestarting) return;
                    // Worked example: a monitor that shrinks from 2560×1440 to 1920×1080 leaves a
                    // crop at X=2000 beyond a 1920-pixel frame, so the crop is recomputed from the
                    // new monitor rectangle.
                    if (_screenCrop is not { } current ||
                        current.X < 0 || current.Y < 0 || current.X + current.Width > width || current.Y + current.Height > height)
                    {
                        // The monitor may have changed size; refresh before giving up on this frame.
                        if (!TryRefreshMonitorRectLocked()) return;
                        if (_screenCrop is not { } refreshed) return;
                        crop = refreshed;
                    }
                    else
                    {
                        crop = current;
                    }
                }
            }

            if (region)
            {
                // Checked again outside the lock, because a refreshed crop may still not fit this
                // frame.
                if (crop.Width <= 0 || crop.Height <= 0 || crop.X < 0 || crop.Y < 0 ||
                    crop.X + crop.Width > width || crop.Y + crop.Height > height)
                    return;
                // The scratch buffer is grown only when the published size needs more bytes than
                // it holds.
                var needed = pubW * pubH * 4;
                var buffer = _screenScaleBuffer;
                if (buffer == null || buffer.Length < needed)
                {
                    buffer = new byte[needed];
                    _screenScaleBuffer = buffer;
                }
                CropScaleBgra(bgra, width, height, stride, crop.X, crop.Y, crop.Width, crop.Height, buffer, pubW, pubH);
                bgra = buffer;
                width = pubW;
                height = pubH;
                stride = pubW * 4;
            }
            else if (width != pubW || height != pubH)
            {
                var needed = pubW * pubH * 4;
                var buffer = _screenScaleBuffer;
                if (buffer == null || buffer.Length < needed)
                {
                    buffer = new byte[needed];
                    _screenScaleBuffer = buffer;
                }
                ScaleBgra(bgra, width, height, stride, buffer, pubW, pubH);
                bgra = buffer;
                width = pubW;
                height = pubH;
                stride = pubW * 4;
            }

            var frame = _screenFrame;
            // A new native frame is made only when the outgoing size differs from the cached one.
            if (frame == null || _screenFrameWidth != width || _screenFrameHeight != height)
            {
                frame = LiveKit.Rtc.VideoFrame.Create(width, height, VideoBufferType.Bgra);
                _screenFrame = frame;
                _screenFrameWidth = width;
                _screenFrameHeight = height;
            }
            CopyBgra(bgra, stride, width, height, frame.DataMutable);
            // Milliseconds × 1000 gives the microsecond timestamp.
            source.CaptureFrame(frame, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000L);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting screen: 帧处理失败 " + ex.Message);
        }
        finally
        {
            // The busy flag is cleared on every path, including early returns and errors.
            Volatile.Write(ref _screenFrameBusy, 0);
        }
    }

    /// <summary>
    /// Caller must hold _screenGate. Returns false when no monitor is known, its info cannot be
    /// read, or its geometry is unchanged, so a crop that is merely invalid drops frames instead of
    /// retrying each one. Returns true after recomputing the crop, which may come out null.
    /// </summary>
    private bool TryRefreshMonitorRectLocked()
    {
        if (_screenMonitor == nint.Zero) return false;
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        if (!Win32.GetMonitorInfo(_screenMonitor, ref info)) return false;
        var rect = info.rcMonitor;
        if (rect.Left == _screenMonitorRect.Left && rect.Top == _screenMonitorRect.Top &&
            rect.Width == _screenMonitorRect.Width && rect.Height == _screenMonitorRect.Height)
            return false;
        _screenMonitorRect = rect;
        _screenCrop = _screenWindowRect is { } windowRect ? CropFor(windowRect, rect) : null;
        NordeLixLog.D($"meeting screen: 显示器几何变化 {rect.Width}x{rect.Height}@{rect.Left},{rect.Top},刷新裁剪");
        return true;
    }

    /// <summary>
    /// Nearest-neighbour scaling with integer index math. Example, 2560×1440 to 1920×1080:
    /// destination row 1079 reads source row 1079×1440/1080 = 1438, and column 1919 reads
    /// 1919×2560/1920 = 2558. Output rows are tightly packed, and non-positive sizes leave dst
    /// untouched.
    /// </summary>
    private static void ScaleBgra(byte[] src, int sw, int sh, int srcStride, byte[] dst, int dw, int dh)
    {
        if (sw <= 0 || sh <= 0 || dw <= 0 || dh <= 0) return;
        for (var y = 0; y < dh; y++)
        {
            var srcRow = y * sh / dh * srcStride;
            var dstRow = y * dw * 4;
            for (var x = 0; x < dw; x++)
            {
                var sx = x * sw / dw;
                var s = srcRow + sx * 4;
                var d = dstRow + x * 4;
                dst[d] = src[s];
                dst[d + 1] = src[s + 1];
                dst[d + 2] = src[s + 2];
                dst[d + 3] = src[s + 3];
            }
        }
    }

    /// <summary>
    /// Fits the crop inside the destination, keeping the aspect ratio and centring it with black
    /// bars. Example: the window grew from 800×600 (published 800×600) to 1200×600, so scale =
    /// min(0.667, 1), the fit is 800×400, offX = 0, offY = 100, and dst is cleared first for the
    /// bars.
    /// </summary>
    private static void CropScaleBgra(byte[] src, int sw, int sh, int srcStride, int cx, int cy, int cw, int ch,
        byte[] dst, int dw, int dh)
    {
        if (sw <= 0 || sh <= 0 || cw <= 0 || ch <= 0 || dw <= 0 || dh <= 0) return;
        var scale = Math.Min((double)dw / cw, (double)dh / ch);
        // "& ~1" rounds down to even; the fit is then clamped to the destination size.
        var fitW = Math.Max(2, (int)Math.Round(cw * scale) & ~1);
        var fitH = Math.Max(2, (int)Math.Round(ch * scale) & ~1);
        if (fitW > dw) fitW = dw & ~1;
        if (fitH > dh) fitH = dh & ~1;
        var offX = (dw - fitW) / 2;
        var offY = (dh - fitH) / 2;
        if (fitW != dw || fitH != dh)
            Array.Clear(dst, 0, dw * dh * 4);
        for (var y = 0; y < fitH; y++)
        {
            var srcRow = (cy + y * ch / fitH) * srcStride;
            var dstRow = ((offY + y) * dw + offX) * 4;
            for (var x = 0; x < fitW; x++)
            {
                var sx = cx + x * cw / fitW;
                var s = srcRow + sx * 4;
                var d = dstRow + x * 4;
                dst[d] = src[s];
                dst[d + 1] = src[s + 1];
                dst[d + 2] = src[s + 2];
                dst[d + 3] = src[s + 3];
            }
        }
    }

    /// <summary>
    /// False for a zero handle, a minimized, hidden or cloaked window, a window smaller than 16×16,
    /// a window with no monitor, or a monitor with no area.
    /// </summary>
    private static bool TryGetRegionGeometry(nint windowId, out nint monitor, out Win32.RECT monitorRect, out Win32.RECT windowRect)
    {
        monitor = nint.Zero;
        monitorRect = default;
        windowRect = default;
        if (windowId == nint.Zero) return false;
        if (Win32.IsIconic(windowId)) return false;
        if (!Win32.IsWindowVisible(windowId) || Win32.IsWindowCloaked(windowId)) return false;
        if (!Win32.GetWindowRect(windowId, ref windowRect)) return false;
        if (windowRect.Width < 16 || windowRect.Height < 16) return false;
        monitor = Win32.MonitorFromWindow(windowId, MonitorDefaultToNearest);
        if (monitor == nint.Zero) return false;
        var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
        if (!Win32.GetMonitorInfo(monitor, ref info)) return false;
        monitorRect = info.rcMonitor;
        return monitorRect.Width > 0 && monitorRect.Height > 0;
    }

    /// <summary>
    /// Turns screen coordinates into monitor-relative ones and clips them to the monitor. Example:
    /// window (100,50)–(900,650) on monitor (0,0)–(1920,1080) gives (100,50,800,600). A window
    /// starting 20 pixels left of a monitor at x=1920 is clipped to left 0.
    /// </summary>
    private static System.Windows.Int32Rect? CropFor(Win32.RECT window, Win32.RECT monitor)
    {
        var left = Math.Max(0, window.Left - monitor.Left);
        var top = Math.Max(0, window.Top - monitor.Top);
        var right = Math.Min(monitor.Width, window.Right - monitor.Left);
        var bottom = Math.Min(monitor.Height, window.Bottom - monitor.Top);
        if (right - left < 16 || bottom - top < 16) return null;
        return new System.Windows.Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// True only while sharing and while the revision matches the share the caller belongs to.
    /// </summary>
    private bool IsCurrentScreenShare(int revision)
    {
        lock (_screenGate) return _screenSending && _screenShareRevision == revision;
    }

    private bool IsCurrentScreenFrameGeneration(int generation)
    {
        lock (_screenGate) return _screenSending && _screenCaptureGeneration == generation;
    }

    /// <summary>
    /// A closed, minimized, hidden or cloaked window, or a null frame, clears the crop so frames
    /// are dropped. On the same monitor the crop is recomputed; on a different monitor it is left
    /// alone and a restart moves capture. The restart is requested outside the lock because it
    /// takes the same lock. A null revision, as passed by restart and retry, skips the revision
    /// check.
    /// </summary>
    private void UpdateScreenCrop(Win32.RECT? frame, int? shareRevision = null)
    {
        var monitor = nint.Zero;
        lock (_screenGate)
        {
            if (!_screenRegionMode) return;
            if (shareRevision is { } expected && _screenShareRevision != expected) return;
            if (frame == null || _screenWindowId == nint.Zero || !Win32.IsWindow(_screenWindowId) ||
                Win32.IsIconic(_screenWindowId) || !Win32.IsWindowVisible(_screenWindowId) ||
                Win32.IsWindowCloaked(_screenWindowId))
            {
                _screenCrop = null;
                _screenWindowRect = null;
                return;
            }
            _screenWindowRect = frame.Value;
            monitor = Win32.MonitorFromWindow(_screenWindowId, MonitorDefaultToNearest);
            if (monitor == nint.Zero || _screenMonitor == nint.Zero || monitor == _screenMonitor)
                _screenCrop = CropFor(frame.Value, _screenMonitorRect);
        }
        if (monitor != nint.Zero)
            RequestRegionCaptureRestart(monitor, shareRevision);
    }

    /// <summary>
    /// Returns without doing anything when not in region mode, already restarting, on the same
    /// monitor, lacking a window rectangle, or on a stale revision. Otherwise it records the
    /// revision and generation the restart is based on and runs it on the thread pool.
    /// </summary>
    private void RequestRegionCaptureRestart(nint monitor, int? expectedRevision = null)
    {
        int revision;
        int baseGeneration;
        lock (_screenGate)
        {
            if (!_screenRegionMode || _screenRestarting || monitor == nint.Zero || monitor == _screenMonitor ||
                _screenWindowRect == null)
                return;
            if (expectedRevision is { } expected && _screenShareRevision != expected) return;
            _screenRestarting = true;
            revision = _screenShareRevision;
            baseGeneration = _screenCaptureGeneration;
        }
        Task.Run(() => RestartRegionCapture(monitor, revision, baseGeneration));
    }

    /// <summary>Moves the region capture to the monitor the shared window now sits on.</summary>
    private void RestartRegionCapture(nint monitor, int revision, int baseGeneration)
    {
        // Holds a capture not yet handed over. The finally block stops and disposes it, so every
        // path except a successful swap releases the new capture.
        Win32ScreenCapture? pending = null;
        try
        {
            var info = new Win32.MONITORINFO { cbSize = Marshal.SizeOf<Win32.MONITORINFO>() };
            if (!Win32.GetMonitorInfo(monitor, ref info))
                throw new InvalidOperationException("无法读取目标显示器");
            var capture = new Win32ScreenCapture();
            pending = capture;
            var item = capture.InvokeOnCaptureThread(() =>
            {
                var created = Win32ScreenCapture.CreateItemForMonitor(monitor);
                return (created, created.Size.Width, created.Size.Height);
            });
            // Gives up before starting the new capture if the share stopped, changed, or its
            // capture was already replaced.
            lock (_screenGate)
            {
                if (!_screenSending || !_screenRegionMode || _screenShareRevision != revision ||
                    _screenCaptureGeneration != baseGeneration)
                    return;
            }

            // The new capture's frames carry the next generation, so OnScreenFrame drops them
            // until the swap makes that generation current.
            var nextGeneration = baseGeneration + 1;
            capture.ShouldCapture = () => _screenSending;
            capture.OnFrame = (bgra, w, h, stride) => OnScreenFrame(nextGeneration, bgra, w, h, stride);
            capture.OnCaptureIssue = issue =>
            {
                if (IsCurrentScreenFrameGeneration(nextGeneration)) ScreenShareHealth?.Invoke(issue);
            };
            var (device, d3dDevice) = Win32ScreenCapture.CreateDevice();
            capture.Start(item.Item1, device, d3dDevice, true);

            Win32ScreenCapture? previous = null;
            bool stillSharing;
            lock (_screenGate)
            {
                // The swap happens only if the share, revision and generation are unchanged and
                // the window still exists, is visible, not minimized or cloaked, and still sits on
                // the target monitor. Otherwise the new capture is discarded in the finally block.
                if (_screenSending && _screenRegionMode && _screenShareRevision == revision &&
                    _screenCaptureGeneration == baseGeneration &&
                    _screenWindowRect is { } windowRect &&
                    _screenWindowId != nint.Zero && Win32.IsWindow(_screenWindowId) &&
                    !Win32.IsIconic(_screenWindowId) && Win32.IsWindowVisible(_screenWindowId) &&
                    !Win32.IsWindowCloaked(_screenWindowId) &&
                    Win32.MonitorFromWindow(_screenWindowId, MonitorDefaultToNearest) == monitor)
                {
                    previous = _screenCapture;
                    _screenCapture = capture;
                    _screenMonitor = monitor;
                    _screenMonitorRect = info.rcMonitor;
                    _screenCrop = CropFor(windowRect, info.rcMonitor);
                    _screenCaptureGeneration = nextGeneration;
                    pending = null;
                }
                else if (_screenWindowId == nint.Zero || !Win32.IsWindow(_screenWindowId) || Win32.IsIconic(_screenWindowId))
                {
                    // A closed or minimized window clears the crop and rectangle, so frames drop
                    // until the window reappears. A hidden, cloaked or moved window keeps its
                    // rectangle.
                    _screenCrop = null;
                    _screenWindowRect = null;
                }
                _screenRestarting = false;
                stillSharing = _screenSending && _screenRegionMode && _screenShareRevision == revision;
            }

            // The previous capture is stopped outside the lock.
            if (previous != null)
            {
                try { previous.Stop(); } catch { }
                try { previous.Dispose(); } catch { }
            }

            // The crop is re-run with the latest rectangle. If the window moved again during the
            // restart, this can trigger another restart.
            if (stillSharing)
            {
                Win32.RECT? latest;
                lock (_screenGate) latest = _screenWindowRect;
                if (latest is { } rect) UpdateScreenCrop(rect);
            }
        }
        catch (Exception ex)
        {
            // On failure the crop is cleared so frames drop, and a retry is scheduled while the
            // same share is still running.
            NordeLixLog.D("meeting screen: 换显示器重启采集失败 " + ex.Message);
            bool retry;
            lock (_screenGate)
            {
                _screenRestarting = false;
                _screenCrop = null;
                retry = _screenSending && _screenRegionMode && _screenShareRevision == revision;
            }
            if (retry) ScheduleRegionRetry(revision);
        }
        finally
        {
            if (pending != null)
            {
                try { pending.Stop(); } catch { }
                try { pending.Dispose(); } catch { }
            }
        }
    }

    /// <summary>
    /// After one second, if the same share runs and no restart is in progress, the window rectangle
    /// is read again and UpdateScreenCrop may start another restart.
    /// </summary>
    private void ScheduleRegionRetry(int revision)
    {
        Task.Run(async () =>
        {
            try { await Task.Delay(1000).ConfigureAwait(false); }
            catch { return; }
            lock (_screenGate)
            {
                if (!_screenSending || !_screenRegionMode || _screenShareRevision != revision || _screenRestarting)
                    return;
            }
            var rect = default(Win32.RECT);
            if (_screenWindowId != nint.Zero && Win32.GetWindowRect(_screenWindowId, ref rect))
                UpdateScreenCrop(rect);
        });
    }

    /// <summary>
    /// Fields are copied and cleared in one lock, then released outside it. Bumping the revision
    /// and generation makes late poller, restart and frame callbacks do nothing. Repeated calls
    /// find nothing left and raise no event.
    /// </summary>
    public void StopScreenShare()
    {
        Win32ScreenCapture? capture;
        WindowGeometryPoller? geometry;
        LiveKit.Rtc.VideoSource? source;
        LiveKit.Rtc.LocalVideoTrack? track;
        LiveKit.Rtc.AudioSource? audioSource;
        LiveKit.Rtc.LocalAudioTrack? audioTrack;
        WasapiLoopbackCapture? audioCapture;
        MeetingApm? apm;
        string sid, audioSid;
        CancellationTokenSource? sendCts;
        lock (_screenGate)
        {
            _screenSending = false;
            capture = _screenCapture;
            _screenCapture = null;
            geometry = _screenGeometry;
            _screenGeometry = null;
            source = _screenSource;
            _screenSource = null;
            track = _screenTrack;
            _screenTrack = null;
            audioSource = _screenAudioSource;
            _screenAudioSource = null;
            audioTrack = _screenAudioTrack;
            _screenAudioTrack = null;
            audioCapture = _screenAudioCapture;
            _screenAudioCapture = null;
            apm = _screenApm;
            _screenApm = null;
            sid = _screenSid;
            _screenSid = "";
            audioSid = _screenAudioSid;
            _screenAudioSid = "";
            sendCts = _screenSendCts;
            _screenSendCts = null;
            _screenFrame = null;
            _screenFrameWidth = 0;
            _screenFrameHeight = 0;
            _screenPubW = 0;
            _screenPubH = 0;
            _screenScaleBuffer = null;
            _screenRegionMode = false;
            _screenMonitorRect = default;
            _screenCrop = null;
            _screenWindowId = nint.Zero;
            _screenMonitor = nint.Zero;
            _screenWindowRect = null;
            _screenRestarting = false;
            _screenShareRevision++;
            _screenCaptureGeneration++;
        }

        // The share token is cancelled first, which aborts a publish still in progress in
        // StartScreenShareAsync.
        try { sendCts?.Cancel(); } catch { }
        try { geometry?.Dispose(); } catch { }
        try { capture?.Stop(); } catch { }
        try { capture?.Dispose(); } catch { }
        try { audioCapture?.Dispose(); } catch { }
        try { apm?.Dispose(); } catch { }

        void DisposeMedia()
        {
            try { track?.Dispose(); } catch { }
            try { source?.Dispose(); } catch { }
            try { audioTrack?.Dispose(); } catch { }
            try { audioSource?.Dispose(); } catch { }
        }

        // With a publication, tracks are unpublished on the thread pool and the native tracks and
        // sources are disposed only afterwards. Without one, for example when publishing never
        // finished, they are disposed immediately.
        var local = _room?.LocalParticipant;
        if (local != null && sid.Length > 0)
        {
            Task.Run(async () =>
            {
                try { await local.UnpublishTrackAsync(sid).ConfigureAwait(false); } catch { }
                if (audioSid.Length > 0)
                {
                    try { await local.UnpublishTrackAsync(audioSid).ConfigureAwait(false); } catch { }
                }
                DisposeMedia();
            });
        }
        else
        {
            DisposeMedia();
        }

        // The event fires only when a share had actually created a track or publication.
        if (sid.Length > 0 || track != null)
            LocalScreenShareChanged?.Invoke(false);
    }

    // ---- signaling ----

    public bool SendChat(string uid, string name, string text)
    {
        // The same JSON is used as the unified payload and as the legacy payload. The sender is
        // the local identity, else the numeric uid, else the uid passed in.
        var json = JsonSerializer.Serialize(new { type = "chat", uid, name, text });
        var by = _localIdentity.Length > 0 ? _localIdentity : _localUid > 0 ? _localUid.ToString() : uid;
        return SendRoomSignaling("chat", "meeting", json, "chat", json, by);
    }

    /// <summary>
    /// Returns true once the send is queued, not when it is delivered. If both paths fail, Error is
    /// raised; if only one fails, it is just logged. The legacy path is judged only when a legacy
    /// topic was given.
    /// </summary>
    public bool SendRoomSignaling(string eventName, string kind, string dataJson, string legacyTopic,
        string legacyPayload, string by = "", long? at = null)
    {
        if (!CanReachRoom) return false;
        var room = _room;
        if (room == null) return false;
        Task.Run(async () =>
        {
            if (!CanReachRoom) return;
            var delivery = await RoomSignaling.SendAsync(room, eventName, kind, dataJson, legacyTopic,
                legacyPayload, by, at).ConfigureAwait(false);
            // Reachability is checked again inside the task because the state may change before it
            // runs.
            if (!delivery.Ok)
                Error?.Invoke("消息发送失败:统一信令两路均未送达");
            else if (!delivery.V2 || (!string.IsNullOrEmpty(legacyTopic) && !delivery.Legacy))
                NordeLixLog.D($"meeting signaling: 部分路径失败 event={eventName} " +
                              $"v2={delivery.V2} legacy={delivery.Legacy}");
        });
        return true;
    }

    /// <summary>
    /// The flag is stored even offline, so a later metadata publish carries it. The hand goes out
    /// both as the attribute "1" or "0" and as a metadata bool; an attribute failure does not stop
    /// the metadata update.
    /// </summary>
    public async Task SetHandAsync(bool raised)
    {
        _handRaised = raised;
        if (!CanReachRoom) return;
        try
        {
            var attributes = new Dictionary<string, string> { ["hand"] = raised ? "1" : "0" };
            await _room!.LocalParticipant.SetAttributesAsync(attributes).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Error?.Invoke("举手失败:" + ex.Message);
        }
        await PublishMetadataAsync().ConfigureAwait(false);
        EmitParticipants();
    }

    /// <summary>
    /// Offline calls do nothing. _localName changes only after the server accepts the new name.
    /// </summary>
    public async Task RenameSelfAsync(string name)
    {
        if (!CanReachRoom) return;
        try
        {
            await _room!.LocalParticipant.SetNameAsync(name).ConfigureAwait(false);
            _localName = name;
            EmitParticipants();
        }
        catch (Exception ex)
        {
            Error?.Invoke("改名失败:" + ex.Message);
        }
    }

    /// <summary>
    /// Merges into the existing metadata so keys written elsewhere survive; unparseable metadata is
    /// replaced. standby is true only with the camera on, and camAt is 0 while it is off. The
    /// device entry is added only when missing. Failures are logged, never raised.
    /// </summary>
    public async Task PublishMetadataAsync(bool force = false)
    {
        if (!CanReachRoom) return;
        var local = _room?.LocalParticipant;
        if (local == null) return;
        try
        {
            var meta = new Dictionary<string, object>();
            // Keys not set below, such as a device entry, are carried over from the current
            // metadata.
            if (!string.IsNullOrWhiteSpace(local.Metadata))
            {
                try
                {
                    var existing = JsonSerializer.Deserialize<Dictionary<string, object>>(local.Metadata);
                    if (existing != null) meta = existing;
                }
                catch (JsonException) { }
            }
            meta["role"] = _localRole;
            meta["isHost"] = _localRole == "host";
            meta["isAdmin"] = _localRole == "admin";
            meta["camOn"] = _cameraEnabled;
            meta["standby"] = _standby && _cameraEnabled;
            meta["camAt"] = _cameraEnabled ? _cameraOnAt : 0L;
            meta["hand"] = _handRaised;
            if (_localDevice != null && !meta.ContainsKey("device"))
            {
                meta["device"] = new Dictionary<string, string>
                {
                    ["kind"] = _localDevice.Kind,
                    ["label"] = _localDevice.Label,
                    ["detail"] = _localDevice.Detail,
                };
            }
            await local.SetMetadataAsync(JsonSerializer.Serialize(meta)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting metadata: " + ex.Message);
        }
    }

    public bool PublishJsonData(string topic, string json) => PublishData(topic, json);

    /// <summary>
    /// Fire-and-forget reliable publish. True means queued; a failure is raised later through
    /// Error.
    /// </summary>
    private bool PublishData(string topic, string json)
    {
        if (!CanReachRoom) return false;
        var local = _room?.LocalParticipant;
        if (local == null) return false;
        Task.Run(async () =>
        {
            try
            {
                await local.PublishDataAsync(Encoding.UTF8.GetBytes(json),
                    new LiveKit.Rtc.DataPublishOptions { Topic = topic, Reliable = true }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Error?.Invoke("消息发送失败:" + ex.Message);
            }
        });
        return true;
    }

    /// <summary>
    /// Two paths. Envelopes on the "pl-room" topic are decoded, filtered by the event whitelist,
    /// deduplicated and normalized so they carry type and t fields. Other topics must hold a JSON
    /// object; known room events and class events are deduplicated, and any other type passes
    /// through without dedup. Non-JSON data is ignored.
    /// </summary>
    private void OnDataReceived(object? sender, LiveKit.Rtc.DataReceivedEventArgs e)
    {
        if (e.Data == null || e.Data.Length == 0) return;
        var from = e.Participant?.Identity ?? "";
        try
        {
            if (string.Equals(e.Topic, "pl-room", StringComparison.Ordinal))
            {
                if (!RoomSignaling.TryDecode(e.Data, out var envelope)) return;
                if (!RoomSignalingEvents.Contains(envelope.Event)) return;
                // A copy already seen through either path is dropped here.
                if (!_roomSignalingSeen.Accept(EnvelopeKey(envelope), null)) return;
                var data = WithEventFields(envelope.Data, envelope.Event);
                // The transport sender's identity is preferred; the envelope's own sender is used
                // only when it is missing.
                DataReceived?.Invoke(envelope.Event, data, from.Length > 0 ? from : envelope.By);
                return;
            }

            // Legacy payloads: the type comes from "type" and the class event name from "t".
            using var doc = JsonDocument.Parse(e.Data);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            var type = root.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
                ? typeElement.GetString() ?? ""
                : "";
            var t = root.TryGetProperty("t", out var tElement) && tElement.ValueKind == JsonValueKind.String
                ? tElement.GetString() ?? ""
                : "";
            // Room events are keyed by payload and class events by event, timestamp and sender;
            // unknown types skip dedup.
            if (RoomSignalingEvents.Contains(type))
            {
                if (!_roomSignalingSeen.Accept(RoomSignaling.PayloadKey(root), null)) return;
            }
            else if (ClassSignalingEvents.Contains(t))
            {
                if (!_roomSignalingSeen.Accept(LegacyClassKey(root, t, from), null)) return;
            }
            // Cloned because the document is disposed when this method returns.
            DataReceived?.Invoke(type, root.Clone(), from);
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Class-shaped data (with "t" and "from") or class events of kind "class" are keyed by event,
    /// time and sender, where a non-zero numeric "from" replaces the sender. Example: event "hand"
    /// with data {"t":"hand","from":42} gives Key("hand", At, "42"). Everything else is keyed by
    /// payload.
    /// </summary>
    private static string EnvelopeKey(RoomSignaling.Envelope envelope)
    {
        var data = envelope.Data;
        var classShaped = data.ValueKind == JsonValueKind.Object &&
                          data.TryGetProperty("t", out _) && data.TryGetProperty("from", out _);
        var classEvent = ClassSignalingEvents.Contains(envelope.Event);
        if (classShaped || (classEvent && string.Equals(envelope.Kind, "class", StringComparison.Ordinal)))
        {
            var by = envelope.By;
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("from", out var fromElement) &&
                TryLong(fromElement, out var fromId) && fromId != 0)
                by = fromId.ToString();
            return RoomSignaling.Key(envelope.Event, envelope.At, by);
        }
        return RoomSignaling.PayloadKey(data);
    }

    /// <summary>
    /// Example: {"t":"hand","ts":5000,"from":"42"} gives Key("hand", 5000, "42"). A missing or zero
    /// "from" falls back to the transport identity, and a missing "ts" gives 0.
    /// </summary>
    private static string LegacyClassKey(JsonElement root, string eventName, string senderIdentity)
    {
        long ts = 0;
        if (root.TryGetProperty("ts", out var tsElement)) TryLong(tsElement, out ts);
        var by = "";
        if (root.TryGetProperty("from", out var fromElement) && TryLong(fromElement, out var fromId) && fromId != 0)
            by = fromId.ToString();
        if (by.Length == 0) by = senderIdentity;
        return RoomSignaling.Key(eventName, ts, by);
    }

    /// <summary>
    /// Accepts 42 or "42"; any other kind, or unparseable text, yields false with value 0.
    /// </summary>
    private static bool TryLong(JsonElement element, out long value)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return long.TryParse(element.GetString(), out value);
            case JsonValueKind.Number:
                return element.TryGetInt64(out value);
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Copies an object's properties and adds "type" and "t" set to the event name when they are
    /// missing or not strings. For example, {"text":"hi"} with "chat" becomes
    /// {"text":"hi","type":"chat","t":"chat"}. Non-object data becomes {"type":"chat","t":"chat"}
    /// and its value is dropped.
    /// </summary>
    private static JsonElement WithEventFields(JsonElement data, string eventName)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            var isObject = data.ValueKind == JsonValueKind.Object;
            if (isObject)
                foreach (var property in data.EnumerateObject())
                    property.WriteTo(writer);
            if (!isObject || !data.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
                writer.WriteString("type", eventName);
            if (!isObject || !data.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String)
                writer.WriteString("t", eventName);
            writer.WriteEndObject();
        }
        // Parsed back and cloned so the result outlives the disposed document.
        using var doc = JsonDocument.Parse(stream.ToArray());
        return doc.RootElement.Clone();
    }

    // ---- remote audio ----

    private void StartAudioMixer()
    {
        // Returns at once when a mixer exists.
        if (_mixer != null) return;
        var player = new ClassroomAudioPlayer();
        // The player must start first. On failure no mixer is created, StartRemoteAudio skips
        // every remote microphone, and a later call can retry.
        if (!player.Start(PlaybackWaveOutDeviceId()))
        {
            Error?.Invoke("音频播放启动失败:" + player.LastError);
            player.Dispose();
            return;
        }
        _audioPlayer = player;
        // 480 samples per frame is 10 ms of 48 kHz mono.
        _mixer = new LiveKit.Rtc.AudioMixer(48000u, 1u, 480, 100, 200);
        _mixLoop = new CancellationTokenSource();
        // Local copies keep this loop tied to its own mixer and token even if the fields change.
        var mixer = _mixer;
        var cts = _mixLoop;
        Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var frame = await mixer.ReadAsync(cts.Token).ConfigureAwait(false);
                    // When the mixer has nothing, the loop waits 100 ms instead of spinning.
                    if (frame == null)
                    {
                        await Task.Delay(100, cts.Token).ConfigureAwait(false);
                        continue;
                    }
                    var pcm = frame.DataBytes.ToArray();
                    // What is played feeds both echo processors' reverse input, so captured audio
                    // can be compared against it.
                    _apm?.ProcessReverse(pcm, 48000);
                    _screenApm?.ProcessReverse(pcm, 48000);
                    player.Play(pcm);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                NordeLixLog.D("meeting audio: 混音播放失败 " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Needs a running mixer. Only one stream is kept per identity, so a second microphone track
    /// from the same participant is ignored. Failures are logged.
    /// </summary>
    private void StartRemoteAudio(string identity, LiveKit.Rtc.RemoteTrack track)
    {
        if (_mixer == null) return;
        if (_audioStreams.ContainsKey(identity)) return;
        try
        {
            var source = new MixerSource(LiveKit.Rtc.AudioStream.FromTrack(track, 48000u, 1u, null, 0, null, null));
            _audioStreams[identity] = source;
            _mixer.AddStream(source);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("meeting audio: 订阅远端音频失败 " + identity + " " + ex.Message);
        }
    }

    /// <summary>
    /// The stream leaves the mixer before it is disposed, so the mixer never reads a disposed
    /// stream.
    /// </summary>
    private void StopRemoteAudio(string identity)
    {
        if (_audioStreams.TryRemove(identity, out var source))
        {
            try { _mixer?.RemoveStream(source); } catch { }
            try { source.Stream.Dispose(); } catch { }
        }
        if (_audioLoops.TryRemove(identity, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
    }

    // ---- participants ----

    private void MarkParticipant(LiveKit.Rtc.Participant p)
    {
        // Only the local participant's identity and name are updated; other participants leave
        // state untouched.
        if (p.Identity == _room?.LocalParticipant.Identity)
        {
            _localIdentity = p.Identity ?? "";
            _localName = p.Name ?? _localName;
        }
    }

    /// <summary>
    /// Without a room nothing is raised. Otherwise the local participant comes first, followed by
    /// every remote one.
    /// </summary>
    private void EmitParticipants()
    {
        var room = _room;
        if (room == null) return;
        var list = new List<ParticipantInfo> { Snapshot(room.LocalParticipant, true) };
        foreach (var participant in room.RemoteParticipants.Values)
            list.Add(Snapshot(participant, false));
        ParticipantsChanged?.Invoke(list);
    }

    /// <summary>
    /// Role, camera, standby, camAt, hand and userId come from metadata; track presence and mute
    /// come from publications, excluding the secondary camera. A missing publication counts as
    /// muted and absent. Uid is parsed from the identity, and JoinedAtMs is always 0 here.
    /// </summary>
    private ParticipantInfo Snapshot(LiveKit.Rtc.Participant p, bool isLocal)
    {
        var meta = ParseMeta(p.Metadata);
        var camOn = MetaBool(meta, "camOn");
        var standby = MetaBool(meta, "standby");
        var camAt = MetaLong(meta, "camAt");
        var userId = MetaLong(meta, "userId");
        var role = MetaString(meta, "role", "participant");
        // A hand counts as raised for a JSON true, a non-zero integer, or the text "1".
        var hand = MetaBool(meta, "hand") || MetaString(meta, "hand") == "1";
        var device = ParticipantDevice.FromMetadata(p.Metadata);

        LiveKit.Rtc.TrackPublication? camera = null, screen = null, mic = null;
        foreach (var publication in p.TrackPublications.Values)
        {
            if (publication.Source == TrackSource.SourceCamera)
            {
                if (!IsSecondaryCameraPublication(publication)) camera = publication;
            }
            else if (publication.Source == TrackSource.SourceScreenshare) screen = publication;
            else if (publication.Source == TrackSource.SourceMicrophone) mic = publication;
        }

        bool speaking;
        lock (_speakingGate)
            speaking = !string.IsNullOrEmpty(p.Identity) && _speaking.Contains(p.Identity);

        return new ParticipantInfo(p.Identity ?? "", UidOf(p.Identity), p.Name ?? "", userId, role, isLocal,
            camOn, standby, camAt, hand,
            camera?.Track != null, camera?.IsMuted ?? true,
            mic?.Track != null, mic?.IsMuted ?? true,
            screen?.Track != null, speaking, 0)
        {
            Device = device ?? (isLocal ? _localDevice : null),
        };
    }

    /// <summary>
    /// Blank or malformed metadata gives an empty dictionary. Deserialized values come back as
    /// JsonElement.
    /// </summary>
    private static Dictionary<string, object> ParseMeta(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, object>();
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object>>(raw) ?? new Dictionary<string, object>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// Examples: true → true, 1 → true, 2.5 → false, "True" → true, "1" → false (bool.TryParse
    /// rejects it).
    /// </summary>
    private static bool MetaBool(Dictionary<string, object> meta, string key)
    {
        if (!meta.TryGetValue(key, out var value)) return false;
        return value switch
        {
            bool b => b,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.Number } n when n.TryGetInt32(out var i) => i != 0,
            JsonElement { ValueKind: JsonValueKind.String } s => bool.TryParse(s.GetString(), out var parsed) && parsed,
            _ => false,
        };
    }

    /// <summary>
    /// Examples: 12345 → 12345, "12345" → 12345, 1.5 → 0; a missing key gives 0.
    /// </summary>
    private static long MetaLong(Dictionary<string, object> meta, string key)
    {
        if (!meta.TryGetValue(key, out var value)) return 0;
        return value switch
        {
            long l => l,
            int i => i,
            JsonElement { ValueKind: JsonValueKind.Number } n when n.TryGetInt64(out var l) => l,
            JsonElement { ValueKind: JsonValueKind.String } s when long.TryParse(s.GetString(), out var l) => l,
            _ => 0,
        };
    }

    /// <summary>
    /// Only string values count; numbers, bools and nulls give the fallback.
    /// </summary>
    private static string MetaString(Dictionary<string, object> meta, string key, string fallback = "")
    {
        if (!meta.TryGetValue(key, out var value)) return fallback;
        return value switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString() ?? fallback,
            _ => fallback,
        };
    }

    /// <summary>
    /// Routes each subscribed track by source: screen share, screen audio, main or secondary
    /// camera, or microphone. Camera and microphone tracks wait in pending maps or the mixer until
    /// a view or the player consumes them.
    /// </summary>
    private void OnTrackSubscribed(object? sender, LiveKit.Rtc.TrackSubscribedEventArgs e)
    {
        var identity = e.Participant.Identity ?? "";
        var source = e.Publication.Source;

        if (source == TrackSource.SourceScreenshare && e.Track is { } screenTrack)
        {
            AttachRemoteScreen(identity, screenTrack);
            return;
        }

        if (source == TrackSource.SourceScreenshareAudio && e.Track is { } screenAudioTrack)
        {
            // Screen audio is read only if someone listens at subscription time.
            if (RemoteScreenAudioReceived != null) StartRemoteScreenAudioLoop(screenAudioTrack);
            return;
        }

        if (source == TrackSource.SourceCamera && e.Track is { } cameraTrack)
        {
            ApplyRemoteCameraQualityLow(e.Publication);
            if (IsSecondaryCameraPublication(e.Publication))
            {
                // While dual camera is disabled, a subscribed secondary camera is unsubscribed
                // again, so no frames arrive for it.
                if (!_secondaryCameraEnabled)
                {
                    var publication = e.Publication;
                    if (publication != null && publication.IsSubscribed) publication.SetSubscribed(false);
                    return;
                }
                if (_cameraSinks.ContainsKey(identity))
                {
                    StartSecondaryCameraLoop(identity, cameraTrack);
                    return;
                }
                // Kept until SetupCameraView or an unmute attaches it.
                _pendingSecondaryCamera[identity] = (cameraTrack, e.Publication.Sid);
                return;
            }
            if (_cameraSinks.ContainsKey(identity)) StartCameraLoop(identity, cameraTrack);
            else _pendingCamera[identity] = (cameraTrack, e.Publication.Sid);
            EmitParticipants();
            return;
        }

        if (source == TrackSource.SourceMicrophone && e.Track is { } micTrack)
        {
            StartRemoteAudio(identity, micTrack);
            EmitParticipants();
        }
    }

    /// <summary>
    /// Mirrors OnTrackSubscribed and removes readers, pending entries and mixer streams for the
    /// track's source.
    /// </summary>
    private void OnTrackUnsubscribed(object? sender, LiveKit.Rtc.TrackSubscribedEventArgs e)
    {
        var identity = e.Participant.Identity ?? "";
        var source = e.Publication.Source;

        if (source == TrackSource.SourceScreenshare)
        {
            // Another participant's screen track going away leaves the attached share alone.
            if (string.Equals(identity, _remoteScreenIdentity, StringComparison.Ordinal)) StopRemoteScreenLoop();
            return;
        }

        if (source == TrackSource.SourceScreenshareAudio)
        {
            CancelRemoteScreenAudioLoop();
            return;
        }

        if (source == TrackSource.SourceCamera)
        {
            if (IsSecondaryCameraPublication(e.Publication))
            {
                _pendingSecondaryCamera.TryRemove(identity, out var _);
                StopSecondaryCameraLoop(identity);
                return;
            }
            // Both the pending track and the running reader are removed so a later subscription
            // can start fresh.
            _pendingCamera.TryRemove(identity, out _);
            if (_cameraLoops.TryRemove(identity, out var cts))
            {
                try { cts.Cancel(); } catch { }
            }
            EmitParticipants();
            return;
        }

        if (source == TrackSource.SourceMicrophone)
        {
            StopRemoteAudio(identity);
            EmitParticipants();
        }
    }

    /// <summary>
    /// Releases everything held for a participant who left and refreshes the list.
    /// </summary>
    private void DetachParticipant(string identity)
    {
        TeardownCameraView(identity);
        StopRemoteAudio(identity);
        if (string.Equals(identity, _remoteScreenIdentity, StringComparison.Ordinal)) StopRemoteScreenLoop();
        EmitParticipants();
    }

    /// <summary>
    /// Keys are copied before iterating because teardown removes entries.
    /// </summary>
    private void StopAllRemoteMedia()
    {
        foreach (var identity in _cameraLoops.Keys.ToArray()) TeardownCameraView(identity);
        foreach (var identity in _audioStreams.Keys.ToArray()) StopRemoteAudio(identity);
        StopRemoteScreenLoop();
    }

    // ---- helpers ----

    private static (GraphicsCaptureItem Item, int Width, int Height) CreateCaptureItem(
        Win32ScreenCapture capture, nint windowId, nint displayId, GraphicsCaptureItem? presetItem)
    {
        // Priority: picked item, then window, then display, then the primary display; with none
        // available it throws.
        if (presetItem != null)
            return (presetItem, presetItem.Size.Width, presetItem.Size.Height);

        if (windowId != nint.Zero)
            return capture.InvokeOnCaptureThread(() =>
            {
                var created = Win32ScreenCapture.CreateItemForWindow(windowId);
                return (created, created.Size.Width, created.Size.Height);
            });

        if (displayId != nint.Zero)
            return capture.InvokeOnCaptureThread(() =>
            {
                var created = Win32ScreenCapture.CreateItemForMonitor(displayId);
                return (created, created.Size.Width, created.Size.Height);
            });

        // With no window or display given, the primary display is shared.
        var primary = Win32ScreenCapture.ListShareableDisplays().FirstOrDefault(d => d.IsPrimary)
                      ?? throw new InvalidOperationException("没有可用屏幕");
        return capture.InvokeOnCaptureThread(() =>
        {
            var created = Win32ScreenCapture.CreateItemForMonitor(primary.Id);
            return (created, created.Size.Width, created.Size.Height);
        });
    }

    /// <summary>
    /// Copies row by row and drops the stride padding. Example: width 1918 with stride 7680 copies
    /// 7672 bytes per row.
    /// </summary>
    private static void CopyBgra(byte[] src, int srcStride, int width, int height, Span<byte> dst)
    {
        var row = width * 4;
        for (var y = 0; y < height; y++)
            src.AsSpan(y * srcStride, row).CopyTo(dst.Slice(y * row, row));
    }

    /// <summary>
    /// Examples: "1234" → 1234, "screen-1234" or "SCREEN-1234" → 1234, "host-a" → 0, null → 0.
    /// </summary>
    private static uint UidOf(string? identity)
    {
        if (string.IsNullOrEmpty(identity)) return 0;
        if (identity.StartsWith("screen-", StringComparison.OrdinalIgnoreCase))
            identity = identity.Substring("screen-".Length);
        return uint.TryParse(identity, out var uid) ? uid : 0;
    }

    /// <summary>
    /// Triples each sample: the average with the previous sample, the sample itself, then the
    /// average with the next. Example: [0,300,600] gives [0,0,150, 150,300,450, 450,600,600].
    /// </summary>
    private static byte[] Resample16To48(byte[] pcm16)
    {
        var input = new short[pcm16.Length / 2];
        Buffer.BlockCopy(pcm16, 0, input, 0, pcm16.Length);
        var output = new short[input.Length * 3];
        for (var i = 0; i < input.Length; i++)
        {
            var prev = i > 0 ? input[i - 1] : input[i];
            var cur = input[i];
            var next = i + 1 < input.Length ? input[i + 1] : cur;
            output[i * 3] = (short)((prev + cur) / 2);
            output[i * 3 + 1] = cur;
            output[i * 3 + 2] = (short)((cur + next) / 2);
        }
        var bytes = new byte[output.Length * 2];
        Buffer.BlockCopy(output, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Repeated calls return at once. The watchdog stops first; then screen share, remote media,
    /// the mixer loop, mixer, player, echo processor, devices, sinks and local tracks are released.
    /// The lifetime token is cancelled and the room disconnect is started last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _connected = false;
        // With _connected already false, callbacks still running see CanReachRoom false and stop
        // sending.
        try { _micWatchdog?.Dispose(); } catch (Exception) { }
        _micWatchdog = null;
        StopScreenShare();
        StopAllRemoteMedia();
        try { _mixLoop?.Cancel(); } catch { }
        try { _mixer?.Dispose(); } catch { }
        try { _audioPlayer?.Dispose(); } catch { }
        try { _apm?.Dispose(); } catch { }
        _apm = null;
        try { _camera?.Dispose(); } catch { }
        try { _mic?.Dispose(); } catch { }
        try { _localSink.Dispose(); } catch { }
        try { _screenSink.Dispose(); } catch { }
        try { _videoTrack?.Dispose(); } catch { }
        try { _videoSource?.Dispose(); } catch { }
        try { _audioTrack?.Dispose(); } catch { }
        try { _audioSource?.Dispose(); } catch { }
        try { _lifetime?.Cancel(); } catch { }
        try { _room?.DisconnectAsync(); } catch { }
        try { _virtualBackground.Dispose(); } catch { }
        _connected = false;
    }

    /// <summary>
    /// Immutable snapshot built by Snapshot for each participant on every EmitParticipants.
    /// </summary>
    public sealed record ParticipantInfo(
        string Identity,
        uint Uid,
        string Name,
        long UserId,
        string Role,
        bool IsLocal,
        bool CamOn,
        bool Standby,
        long CamAt,
        bool Hand,
        bool HasCamera,
        bool CameraMuted,
        bool HasMic,
        bool MicMuted,
        bool HasScreen,
        bool IsSpeaking,
        long JoinedAtMs)
    {
        public ParticipantDevice? Device { get; init; }

        /// <summary>
        /// Identities prefixed "recorder-" or "asr-", in any case, are not counted as people.
        /// </summary>
        public bool IsHuman =>
            !Identity.StartsWith("recorder-", StringComparison.OrdinalIgnoreCase) &&
            !Identity.StartsWith("asr-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Identities prefixed "screen-", in any case, mark screen publishers.
        /// </summary>
        public bool IsScreenPublisher => Identity.StartsWith("screen-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adapts a remote AudioStream to the mixer's source interface; StopRemoteAudio disposes the
    /// wrapped stream.
    /// </summary>
    private sealed class MixerSource : LiveKit.Rtc.IAudioStreamSource
    {
        public LiveKit.Rtc.AudioStream Stream { get; }

        public MixerSource(LiveKit.Rtc.AudioStream stream) => Stream = stream;

        /// <summary>
        /// A null event at stream end becomes a null frame for the mixer.
        /// </summary>
        public async ValueTask<LiveKit.Rtc.AudioFrame?> ReadAsync(CancellationToken cancellationToken)
        {
            var ev = await Stream.ReadAsync(cancellationToken).ConfigureAwait(false);
            return ev?.Frame;
        }
    }
}
