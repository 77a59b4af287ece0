/*
 * Adapts a MeetingLiveKitEngine to the NordeLix classroom engine contract. Calls from the app are
 * forwarded to the meeting engine: join, leave, mic, camera, devices, render surfaces, screen
 * share and class signals. The meeting engine's callbacks come back through the handlers wired in
 * WireMeeting, which turn member snapshots, media and connection changes and data messages into
 * NordeLixEvent objects. Emit writes each event to a bounded channel and also dispatches it to
 * Delegate, on the WPF dispatcher when an Application exists. Remote members are numeric uids
 * outside and identity strings inside, and the uid-to-identity map built from snapshots is what
 * render and mute calls depend on. JoinRoom must come first, because publishing and screen share
 * refuse to act until the async connect sets _connected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NordeLix;
using BrivoDor.Meeting;

namespace BrivoDor;

/// <summary>
/// 教室统一用的 NordeLix.INordeLixEngine：以 <see cref="MeetingLiveKitEngine"/> 为唯一的底层，
/// 音视频、成员清单、屏幕共享与主控/学生间信令都经 MeetingLiveKitEngine 转发。
///
/// 凭证安全：事件/日志都不出现 token/url。
/// </summary>
public sealed class ClassroomMeetingEngine : INordeLixEngine, System.IDisposable
{
    // Config 来自调用方构造引擎时；凭证由构造参数带入
    private readonly NordeLix.Config _config;
    /// <summary>
    /// Supplies Url and Token only to ConnectAsync. Room is used in the join log line and as the
    /// fallback room id for reconnect events.
    /// </summary>
    private readonly LiveKitClassroomInfo _credentials;
    /// <summary>
    /// Created with the engine and disposed by LeaveClassroom. Every handler in WireMeeting is
    /// subscribed to this instance.
    /// </summary>
    private readonly MeetingLiveKitEngine _meeting = new MeetingLiveKitEngine();

    /// <summary>
    /// Holds only a room whose IsClass is true; the Room setter stores null for anything else.
    /// </summary>
    private RoomContext? _room;
    private JoinOptions? _options;
    /// <summary>
    /// Set true only after ConnectAsync succeeds or on Reconnected. Cleared on failure,
    /// reconnecting, disconnect and leave. PublishDual, PublishLegacy, PublishAnnotationData and
    /// StartScreenShare check it.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// 0 until the first JoinRoom swaps it to 1. It is never reset here, so a failed join cannot be
    /// retried on this instance.
    /// </summary>
    private int _joinStarted;
    /// <summary>
    /// Set by any SetMicEnabled call, even one made before joining. Once set, JoinAsync no longer
    /// turns the microphone on by itself.
    /// </summary>
    private volatile bool _micTouched;
    /// <summary>
    /// Taken from JoinOptions.Uid and 0 before joining. It is the from field of hand, end and away
    /// signals and the uid of local quality and reconnect events.
    /// </summary>
    private uint _localUid;
    /// <summary>
    /// Updated from LocalQualityChanged and reset to Unknown on disconnect.
    /// </summary>
    private volatile NetworkQuality _localNetworkQuality;

    /// <summary>
    /// Starts as RoomFeatures.Classroom and changes only through the Room setter, which also pushes
    /// the value to the meeting engine.
    /// </summary>
    public RoomFeatures Features { get; private set; } = RoomFeatures.Classroom;

    public ClassroomMeetingEngine(NordeLix.Config config, LiveKitClassroomInfo credentials)
    {
        _config = config;
        _credentials = credentials;
        // Pushes the default features before any Room is set, so the meeting engine starts with
        // the same features this engine reports.
        _meeting.SetRoomFeatures(Features);
        // Subscribing here means the handlers are in place before JoinRoom can start a connect.
        WireMeeting();
    }

    public bool SingleSharePublisher => Features.SingleSharePublisher;

    public RoomContext? Room
    {
        get => _room;
        set
        {
            // A non-class room or null clears the context, and Features then falls back to the
            // classroom default.
            _room = value is { IsClass: true } ? value : null;
            Features = _room?.Features ?? RoomFeatures.Classroom;
            // Context and features are sent together, so the meeting engine sees the same room and
            // features this engine exposes.
            _meeting.SetRoomContext(_room);
            _meeting.SetRoomFeatures(Features);
        }
    }

    // 工厂绑定：NordeLixApi 的屏幕共享工厂遇到本引擎时由 ClassroomMeetingScreenShareService 承接
    static ClassroomMeetingEngine()
    {
        // The static constructor runs once, before the type is first used. It replaces
        // NordeLixApi.ScreenShareFactory with one that builds a ClassroomMeetingScreenShareService
        // only for instances of this class and returns null for any other engine.
        NordeLixApi.ScreenShareFactory = e => e is ClassroomMeetingEngine c
            ? new ClassroomMeetingScreenShareService(c)
            : null;
    }

    /// <summary>
    /// 环境变量 NORDELIX_DISABLE_DEVICE_ENUMERATION=1 时关闭设备枚举。
    /// </summary>
    private static readonly bool DeviceEnumerationDisabled =
        string.Equals(
            System.Environment.GetEnvironmentVariable("NORDELIX_DISABLE_DEVICE_ENUMERATION"),
            "1", System.StringComparison.Ordinal);

    #region INordeLixEngine —— 事件 / 只读状态

    /// <summary>
    /// Read on every Emit. When null, events go only to the channel.
    /// </summary>
    public INordeLixEngineDelegate? Delegate { get; set; }

    /// <summary>
    /// Capacity is 64 with DropOldest. When the single reader falls behind, TryWrite still succeeds
    /// and the oldest queued event is discarded. The channel can therefore lose events, while
    /// Delegate dispatch is unaffected.
    /// </summary>
    private readonly System.Threading.Channels.Channel<NordeLixEvent> _events = System.Threading.Channels.Channel.CreateBounded<NordeLixEvent>(
        new System.Threading.Channels.BoundedChannelOptions(64)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

    public System.Threading.Channels.ChannelReader<NordeLixEvent> Events => _events.Reader;

    // 本端角色:决定远端共享音频是否上报,以及未知远端成员的角色推断
    private volatile Role _localRole = Role.Participant;

    /// <summary>
    /// Changes whether remote screen-share audio is forwarded and how members without a readable
    /// role are classified. The meeting engine receives the lowercase name from RoleName.
    /// </summary>
    public void SetRole(Role role)
    {
        _localRole = role;
        _meeting.SetLocalRole(RoleName(role));
    }

    public NetworkQuality LocalNetworkQuality => _localNetworkQuality;

    public bool IsConnected => _connected;

    // MeetingLiveKitEngine 只推送成员清单快照；这里持一份自维护的清单用于比对增减
    private readonly object _stateGate = new object();
    /// <summary>
    /// Refreshed from each accepted snapshot. SetupRemoteVideo, AddRemoteVideoHost,
    /// RemoveRemoteVideoHost and MuteRemoteVideo rely on it to turn a uid into an identity.
    /// </summary>
    private readonly Dictionary<uint, string> _identityByUid = new();
    /// <summary>
    /// Holds identities already reported by UserJoinedEvent. A snapshot that lacks one of them
    /// produces a UserLeftEvent.
    /// </summary>
    private readonly HashSet<string> _knownIdentities = new(System.StringComparer.Ordinal);
    // 正在讲话的远端 identity
    private readonly HashSet<string> _speaking = new(System.StringComparer.Ordinal);
    // 远端麦克风/摄像头开关态
    private readonly Dictionary<uint, bool> _remoteMicOn = new();
    /// <summary>
    /// Every remote member in a snapshot gets an entry, so each camera change is reported once.
    /// </summary>
    private readonly Dictionary<uint, bool> _remoteCamOn = new();
    // 渲染面绑定(每个视频矩形的原生句柄)
    private readonly object _hostGate = new object();
    /// <summary>
    /// Local surfaces bound so far. SetupLocalVideo tears down all of them except the new one.
    /// </summary>
    private readonly List<System.IntPtr> _localHosts = new();
    /// <summary>
    /// Maps each remote uid to the surfaces currently bound to that member's camera view. A list
    /// that becomes empty is removed.
    /// </summary>
    private readonly Dictionary<uint, List<System.IntPtr>> _remoteHosts = new();
    /// <summary>
    /// False until the first snapshot is processed. That first snapshot marks users as initial and
    /// does not raise RemoteJoined.
    /// </summary>
    private volatile bool _sawSnapshot;
    private volatile bool _localSpeaking;

    public event System.Action? SpeakingStateChanged;
    public event System.Action<User>? RemoteJoined;

    /// <summary>本端是否正在说话。</summary>
    public bool LocalSpeaking => _localSpeaking;

    /// <summary>远端是否正在说话。</summary>
    public bool IsSpeaking(uint uid)
    {
        // Scans the speaking identities and parses each back to a uid. Two identities with the
        // same numeric suffix both match that uid.
        lock (_stateGate)
            foreach (var identity in _speaking)
                if (UidOf(identity) == uid)
                    return true;
        return false;
    }

    /// <summary>远端麦克风:开(true)/关(false)/未知(null)。</summary>
    public bool? RemoteMicOn(uint uid)
    {
        // An entry exists only while the member's last snapshot had a microphone. HasMic false
        // removes the entry, which gives null.
        lock (_stateGate) return _remoteMicOn.TryGetValue(uid, out var on) ? on : (bool?)null;
    }

    /// <summary>
    /// Returns null for uids never seen in an accepted snapshot, or removed when their identity
    /// left.
    /// </summary>
    private string? IdentityOf(uint uid)
    {
        lock (_stateGate) return _identityByUid.TryGetValue(uid, out var identity) ? identity : null;
    }
    #endregion

    #region INordeLixEngine —— 上课 / 离开

    public void JoinRoom(JoinOptions options)
    {
        // 并发/重入防护:一个引擎只进一次教室
        if (System.Threading.Interlocked.Exchange(ref _joinStarted, 1) == 1)
            return;
        // Options are kept so reconnect events can take RoomId from them.
        _options = options;
        _localUid = options.Uid;

        _localRole = options.Role;
        // Pushed before the connect starts. JoinAsync sets the low-stream preference again after
        // connecting.
        _meeting.SetLocalRole(RoleName(options.Role));
        _meeting.SetPreferRemoteLow(options.PreferRemoteLow);

        // The log line carries room, uid, role and capture size, but not the url or token.
        NordeLixLog.D(
            $"classroom-meeting: 进教室 room={_credentials.Room} uid={options.Uid} " +
            $"role={RoleName(options.Role)} 采集档={_config.VideoProfile.Width}x{_config.VideoProfile.Height}");

        // Emitted synchronously, before the background task starts, so Connecting always precedes
        // Connected or Failed.
        Emit(new ConnectionChangedEvent(ConnectionState.Connecting, ConnectionChangedReason.Unknown));
        // LiveKit 握手异步,连接成功后才发 JoinedEvent
        _ = Task.Run(() => JoinAsync(options));
    }

    private async Task JoinAsync(JoinOptions options)
    {
        try
        {
            await _meeting.ConnectAsync(
                _credentials.Url, _credentials.Token, options.Uid, "", 0).ConfigureAwait(false);
            // Set before JoinedEvent is emitted, so a delegate reacting to DidJoin can already
            // publish signals.
            _connected = true;

            Emit(new JoinedEvent(options.RoomId, options.Uid, options.Role));
            Emit(new ConnectionChangedEvent(ConnectionState.Connected, ConnectionChangedReason.JoinSuccess));

            if (options.PreferRemoteLow)
                _meeting.SetPreferRemoteLow(true);

            // 进教室即开麦(用户未手动操作过麦克风时)
            if (!_micTouched)
                _meeting.SetMicEnabled(true);
        }
        catch (System.Exception ex)
        {
            // After a failed connect, _joinStarted stays 1. An error event is reported first, then
            // Failed with JoinFailed.
            _connected = false;
            Emit(new NordeLixErrorEvent(new NordeLixError(-1, "音视频连接失败:" + ex.Message, NordeLixErrorSource.None)));
            Emit(new ConnectionChangedEvent(ConnectionState.Failed, ConnectionChangedReason.JoinFailed));
        }
    }

    public void LeaveClassroom()
    {
        // Cleared first, so publishing and screen-share start refuse while teardown runs.
        _connected = false;

        // Each teardown step has its own try, so one failure does not skip the rest. The share is
        // stopped before the meeting engine is disposed.
        try { _meeting.StopScreenShare(); } catch (System.Exception ex) { NordeLixLog.D("classroom-meeting: leave 停共享 " + ex.Message); }
        try { _meeting.TeardownScreenView(); } catch (System.Exception) { }

        try { _meeting.Dispose(); } catch (System.Exception ex) { NordeLixLog.D("classroom-meeting: leave 释放引擎 " + ex.Message); }
        // Forgets the remote share view and session without raising RemoteScreenShareEnded.
        lock (_remoteScreenGate) { _remoteScreenView = null; _remoteScreenIdentity = null; _remoteScreenSession = ""; }

        // Disconnected with LeaveChannel is emitted even if the room was never joined.
        Emit(new ConnectionChangedEvent(ConnectionState.Disconnected, ConnectionChangedReason.LeaveChannel));
    }

    // LeaveClassroom 已释放连接，这里再兜一次幂等清理
    public void Destroy()
    {
        LeaveClassroom();
        try { _meeting.Dispose(); } catch (System.Exception ex) { NordeLixLog.D("classroom-meeting: 销毁引擎失败 " + ex.Message); }
        // Member, speaking and mic/camera maps are cleared here, not in LeaveClassroom. After a
        // plain leave, the last known member state is still readable.
        lock (_stateGate) { _identityByUid.Clear(); _knownIdentities.Clear(); _speaking.Clear(); _remoteMicOn.Clear(); _remoteCamOn.Clear(); _sawSnapshot = false; _localSpeaking = false; }
        lock (_hostGate) { _localHosts.Clear(); _remoteHosts.Clear(); }
        // Completing the writer ends the Events reader once it drains. Later Emit calls still
        // reach Delegate, but TryWrite returns false.
        _events.Writer.TryComplete(null);
    }

    public void Dispose() => Destroy();
    #endregion

    #region INordeLixEngine —— 本地控制

    public void SetMicEnabled(bool enabled) { _micTouched = true; _meeting.SetMicEnabled(enabled); }

    // 摄像头失败只回传事件,不弹窗
    public void SetCameraEnabled(bool enabled)
    {
        _meeting.SetCameraEnabled(enabled);
        // Reads CameraEnabled back after the request. If the camera is still off, a Camera-source
        // error event is emitted whose message names a lost connection.
        if (enabled && !_meeting.CameraEnabled)
            Emit(new NordeLixErrorEvent(new NordeLixError(-1, "摄像头打开失败:连接已断开", NordeLixErrorSource.Camera)));
    }

    public void SwitchCamera() => _meeting.CycleCamera();

    public void SetVirtualBackground(string id) => _meeting.SetVirtualBackground(id);

    public void RefreshVirtualBackgroundImage() => _meeting.RefreshVirtualBackgroundImage();
    #endregion

    #region INordeLixEngine —— 采集 / 播放设备

    /// <summary>
    /// DeviceEnumerationDisabled is read once when the type initialises, so changing the variable
    /// later has no effect.
    /// </summary>
    public bool SupportsDeviceEnumeration => !DeviceEnumerationDisabled;

    // 只报 MeetingLiveKitEngine 实际接入了的设备类型
    public bool SupportsDeviceEnumerationFor(DeviceType type)
        => !DeviceEnumerationDisabled && type is DeviceType.Microphone or DeviceType.Speaker;

    /// <summary>
    /// Camera and any other type get an empty array without asking the meeting engine.
    /// </summary>
    public IReadOnlyList<Device> EnumerateDevices(DeviceType type)
        => SupportsDeviceEnumerationFor(type)
            ? _meeting.EnumerateDevices(type)
            : System.Array.Empty<Device>();

    /// <summary>
    /// With enumeration disabled, both setters return false without calling the meeting engine.
    /// </summary>
    public bool SetRecordingDevice(string deviceId)
        => !DeviceEnumerationDisabled && _meeting.SetRecordingDevice(deviceId);

    public bool SetPlaybackDevice(string deviceId)
        => !DeviceEnumerationDisabled && _meeting.SetPlaybackDevice(deviceId);
    #endregion

    #region INordeLixEngine —— 渲染面(NordeLixCameraView / ScreenShareRenderView 入口)

    // 重绑时拆掉除目标句柄外的旧渲染面
    public void SetupLocalVideo(System.IntPtr hwnd)
    {
        List<System.IntPtr> previous;
        // The list is copied and cleared under the lock, and teardown runs outside it.
        lock (_hostGate) { previous = _localHosts.ToList(); _localHosts.Clear(); }
        foreach (var old in previous)
            if (old != hwnd)
            {
                try { _meeting.TeardownLocalView(old); }
                catch (System.Exception) { }
            }
        // IntPtr.Zero means unbind. Every previous surface has already been torn down, Zero itself
        // is passed to teardown, and nothing is re-added.
        if (hwnd == System.IntPtr.Zero)
        {
            try { _meeting.TeardownLocalView(hwnd); } catch (System.Exception) { }
            return;
        }
        // The primary surface passes false to SetupLocalView; AddLocalVideoHost passes true for
        // extra surfaces.
        _meeting.SetupLocalView(hwnd, false);
        lock (_hostGate) _localHosts.Add(hwnd);
    }

    public void AddLocalVideoHost(System.IntPtr hwnd)
    {
        // Adds a surface without touching existing ones. Duplicates are kept out of the list, but
        // SetupLocalView is still called again.
        if (hwnd == System.IntPtr.Zero) return;
        _meeting.SetupLocalView(hwnd, true);
        lock (_hostGate) { if (!_localHosts.Contains(hwnd)) _localHosts.Add(hwnd); }
    }

    public void RemoveLocalVideoHost(System.IntPtr hwnd)
    {
        if (hwnd == System.IntPtr.Zero) return;
        // Unlike the setup paths, a teardown exception here propagates to the caller, and the
        // handle then stays in the list.
        _meeting.TeardownLocalView(hwnd);
        lock (_hostGate) { _localHosts.Remove(hwnd); }
    }

    public void SetupRemoteVideo(System.IntPtr hwnd, uint uid)
    {
        // uid 0 never names a remote member, because UidOf returns 0 for identities it cannot
        // parse.
        if (uid == 0) return;
        // identity 缺失(成员快照未到/该 uid 非 LiveKit 成员)就跳过,不建 view
        var identity = IdentityOf(uid);
        if (identity == null)
        {
            NordeLixLog.D($"classroom-meeting video: 未知远端 uid={uid},跳过渲染面绑定");
            return;
        }
        List<System.IntPtr> previous;
        lock (_hostGate)
        {
            // Existing surfaces for this uid are taken out under the lock. They are then torn down
            // outside it, except the target handle.
            if (_remoteHosts.TryGetValue(uid, out var list)) { previous = list.ToList(); list.Clear(); }
            else previous = new List<System.IntPtr>();
        }
        foreach (var old in previous)
            if (old != hwnd)
            {
                try { _meeting.TeardownCameraView(identity, old); }
                catch (System.Exception) { }
            }
        if (hwnd == System.IntPtr.Zero)
        {
            // Zero unbinds the member: the identity-wide teardown runs and the uid's list is
            // dropped.
            try { _meeting.TeardownCameraView(identity); } catch (System.Exception) { }
            lock (_hostGate) _remoteHosts.Remove(uid);
            return;
        }
        _meeting.SetupCameraView(identity, hwnd, false);
        lock (_hostGate)
        {
            // The list is recreated here if it was removed between the two locks.
            if (!_remoteHosts.TryGetValue(uid, out var list)) { list = new List<System.IntPtr>(); _remoteHosts[uid] = list; }
            if (!list.Contains(hwnd)) list.Add(hwnd);
        }
    }

    public void AddRemoteVideoHost(System.IntPtr hwnd, uint uid)
    {
        if (hwnd == System.IntPtr.Zero || uid == 0) return;
        var identity = IdentityOf(uid);
        if (identity == null)
        {
            NordeLixLog.D($"classroom-meeting video: 成员墙未知远端 uid={uid},跳过渲染面绑定");
            return;
        }
        // Extra surfaces pass true and leave the member's other surfaces bound.
        _meeting.SetupCameraView(identity, hwnd, true);
        lock (_hostGate)
        {
            if (!_remoteHosts.TryGetValue(uid, out var list)) { list = new List<System.IntPtr>(); _remoteHosts[uid] = list; }
            if (!list.Contains(hwnd)) list.Add(hwnd);
        }
    }

    public void RemoveRemoteVideoHost(System.IntPtr hwnd, uint uid)
    {
        if (hwnd == System.IntPtr.Zero) return;
        // With an unknown identity, nothing is torn down in the meeting engine, but the handle is
        // still dropped from the bookkeeping.
        var identity = IdentityOf(uid);
        if (identity != null)
            try { _meeting.TeardownCameraView(identity, hwnd); } catch (System.Exception) { }
        lock (_hostGate)
        {
            if (_remoteHosts.TryGetValue(uid, out var list))
            {
                list.Remove(hwnd);
                if (list.Count == 0) _remoteHosts.Remove(uid);
            }
        }
    }

    /// <summary>
    /// 远端画面静音:委托 MeetingLiveKitEngine.SetCameraViewMuted。
    /// </summary>
    public void MuteRemoteVideo(uint uid, bool mute)
    {
        // Zero or unknown uids are ignored without logging.
        if (uid == 0) return;
        var identity = IdentityOf(uid);
        if (identity == null) return;
        try { _meeting.SetCameraViewMuted(identity, mute); }
        catch (System.Exception ex) { NordeLixLog.D("classroom-meeting video: 静音远端失败 " + ex.Message); }
    }

    #endregion

    #region INordeLixEngine —— 屏幕共享(本地 + 远端)

    /// <summary>
    /// Local preview attachment is accepted and ignored.
    /// </summary>
    public void AttachLocalScreenPreview(ScreenShareView view) { }

    /// <summary>
    /// 远端共享视图登记。
    /// </summary>
    public void AttachRemoteScreenView(NordeLix.ScreenShareView view)
    {
        // Only one remote view is held, and a later call replaces it. OnRemoteScreenFrame reads
        // the field without this lock.
        lock (_remoteScreenGate) { _remoteScreenView = view; }
    }

    /// <summary>取当前远端共享会话 id;无会话返回 false。</summary>
    public bool TryGetRemoteScreenSession(out string sessionId)
    {
        lock (_remoteScreenGate) { sessionId = _remoteScreenSession; }
        // The session id is the sharer's identity, so an empty string means no remote share.
        return sessionId.Length > 0;
    }

    // 远端会话跟踪(无 sessionId 标识,以共享方 identity 作会话 id)
    private readonly object _remoteScreenGate = new object();
    /// <summary>
    /// Current remote sharer. Only an end notice from this identity closes the session.
    /// </summary>
    private string? _remoteScreenIdentity;
    private string _remoteScreenSession = "";
    /// <summary>
    /// Volatile so the frame callback can read it without taking _remoteScreenGate.
    /// </summary>
    private volatile NordeLix.ScreenShareView? _remoteScreenView;

    public event System.Action? ScreenShareStarted;
    public event System.Action<NordeLix.NordeLixError>? ScreenShareFailed;
    public event System.Action<int, int>? ScreenShareResized;
    public event System.Action<System.Windows.Int32Rect?>? ScreenShareWindowFrame;
    public event System.Action<bool, string?>? ScreenShareCaptureHealth;
    public event System.Action<int, double, double, bool>? ScreenShareFrameRate;
    /// <summary>
    /// Both events carry the sharer identity, which is also the session id.
    /// </summary>
    public event System.Action<string>? RemoteScreenShareStarted;
    public event System.Action<string>? RemoteScreenShareEnded;
    public event System.Action<int, int>? RemoteScreenResized;

    /// <summary>
    /// 远端共享携带的音频 PCM(数据, 采样率, 声道数)。
    /// </summary>
    public event System.Action<byte[], int, int>? RemoteScreenAudioReceived;

    public void StartScreenShare(ScreenShareConfig config)
    {
        // Any current share is stopped first, even when the connection check then rejects the new
        // one.
        StopScreenShare();
        if (!_connected)
        {
            // Raised synchronously on the caller's thread. Failures inside the async start are
            // raised from the thread the await resumes on.
            ScreenShareFailed?.Invoke(new NordeLixError(-1, "未进入教室,无法共享屏幕", NordeLixErrorSource.None));
            return;
        }
        // Fire-and-forget. The guarded method catches every exception and turns it into
        // ScreenShareFailed.
        _ = StartScreenShareGuardedAsync(config);
    }

    private async Task StartScreenShareGuardedAsync(ScreenShareConfig config)
    {
        try
        {
            // Frame rate prefers MaxFrameRate, then FrameRate, then 15. Size defaults to
            // 2560x1440.
            int fps = config.MaxFrameRate > 0 ? config.MaxFrameRate : config.FrameRate > 0 ? config.FrameRate : 15;
            int width = config.Width > 0 ? config.Width : 2560;
            int height = config.Height > 0 ? config.Height : 1440;
            // Computed as width*height*fps/8 in 64-bit, clamped to 1,500,000–8,000,000. For
            // 2560x1440 at 15: 3,686,400*15/8 = 6,912,000. At 30 fps that would be 13,824,000,
            // clamped to 8,000,000. 640x360 at 15 gives 432,000, raised to 1,500,000. The fps used
            // here is not yet clamped to 1–60.
            int bitrate = (int)System.Math.Clamp((long)width * height * fps / 8L, 1500000L, 8000000L);
            NordeLixLog.D($"classroom-meeting screen: 开始共享 目标={width}x{height} fps≤{fps} 码率={bitrate}");
            await _meeting.StartScreenShareAsync(config.ShareWindowId, config.ShareDisplayId, config.ShareAudio,
                width, height, System.Math.Clamp(fps, 1, 60), bitrate, config.ShareItem).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            NordeLixLog.D("classroom-meeting screen: 启动失败 " + ex.GetType().Name + ": " + ex.Message);
            ScreenShareFailed?.Invoke(new NordeLixError(-1, "启动采集失败: " + ex.Message, NordeLixErrorSource.None));
        }
    }

    public void StopScreenShare()
    {
        try { _meeting.StopScreenShare(); }
        catch (System.Exception ex) { NordeLixLog.D("classroom-meeting screen: 停止共享失败 " + ex.Message); }
    }

    /// <summary>本地共享开始时发 ScreenShareStarted。</summary>
    private void OnLocalScreenShareChanged(bool sharing)
    {
        // Only a start is surfaced; a stop raises nothing here.
        if (sharing) ScreenShareStarted?.Invoke();
    }

    /// <summary>
    /// 远端共享会话生命周期:以 identity 作为会话标识。
    /// </summary>
    private void OnRemoteScreenChanged(string identity, bool active)
    {
        // The ended decision is made under the lock, but both events are raised after it.
        bool disappeared = false;
        lock (_remoteScreenGate)
        {
            if (active)
            {
                // A new sharer replaces the current one without an ended event for the previous
                // sharer. Example: A starts, then B starts, giving session B. A later end from A
                // is ignored, and only B's end closes the session.
                _remoteScreenIdentity = identity;
                _remoteScreenSession = identity ?? "";
            }
            // 结束只认当前会话的共享方
            else if (string.Equals(_remoteScreenIdentity, identity, System.StringComparison.Ordinal))
            {
                _remoteScreenIdentity = null;
                _remoteScreenSession = "";
                disappeared = true;
            }
        }
        if (active)
            RemoteScreenShareStarted?.Invoke(identity ?? "");
        else if (disappeared)
            RemoteScreenShareEnded?.Invoke(identity ?? "");
    }

    /// <summary>
    /// 远端摄像头首帧到达:上报该远端视频进入解码态。
    /// </summary>
    private void OnRemoteCameraFirstFrame(string identity)
    {
        // Helper participants and identities without a uid are dropped before the Decoding event.
        if (IsIgnoredIdentity(identity)) return;
        uint uid = UidOf(identity);
        if (uid == 0) return;
        Emit(new RemoteVideoStateChangedEvent(uid, RemoteVideoState.Decoding, RemoteVideoStateReason.RemoteUnmuted));
    }
    #endregion

    #region 信令

    public bool SendChatMessage(Message message)
    {
        // Message.Timestamp is in seconds and goes on the wire in milliseconds, so 1.5 becomes
        // 1500. OnMeetingDataReceived divides by 1000 again.
        long ts = (long)(message.Timestamp * 1000d);
        var payload = new Dictionary<string, object>
        {
            ["v"] = 1,
            ["t"] = "chat",
            ["from"] = message.FromUid,
            ["name"] = message.SenderName ?? "",
            ["role"] = message.SenderRole.HasValue ? RoleWire.Name(message.SenderRole.Value) : "",
            ["text"] = message.Text,
            ["ts"] = ts,
        };
        // The sender uid text and the same millisecond timestamp become the signaling by and at
        // values.
        return PublishDual("chat", payload, message.FromUid.ToString(), ts);
    }

    public bool SendHandSignal(HandSignal signal)
    {
        // Hand signals always carry the local uid and the current time. Any value other than Raise
        // or Lower is sent as dismiss.
        long ts = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payload = new Dictionary<string, object>
        {
            ["v"] = 1,
            ["t"] = "hand",
            ["from"] = _localUid,
            ["a"] = signal switch
            {
                HandSignal.Raise => "raise",
                HandSignal.Lower => "lower",
                _ => "dismiss",
            },
            ["ts"] = ts,
        };
        return PublishDual("hand", payload, _localUid.ToString(), ts);
    }

    /// <summary>
    /// End and away go only over the classroom data topic, not through the class room-signaling
    /// event.
    /// </summary>
    public bool SendEndSignal()
        => PublishLegacy(new Dictionary<string, object>
        {
            ["v"] = 1,
            ["t"] = "end",
            ["from"] = _localUid,
            ["ts"] = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });

    public bool SendHostAwaySignal()
        => PublishLegacy(new Dictionary<string, object>
        {
            ["v"] = 1,
            ["t"] = "away",
            ["from"] = _localUid,
            ["ts"] = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });

    // 同一负载既走房间信令("class")也走旧数据通道主题("classroom")
    private bool PublishDual(string eventName, Dictionary<string, object> payload, string by, long at)
    {
        // The payload is serialised once, and the same JSON goes to the class signaling event and
        // the classroom data topic. Returns false when not connected, otherwise whatever
        // SendRoomSignaling returns.
        if (!_connected) return false;
        string json = JsonSerializer.Serialize(payload);
        return _meeting.SendRoomSignaling(eventName, "class", json, "classroom", json, by, at);
    }

    private bool PublishLegacy(Dictionary<string, object> payload)
    {
        if (!_connected) return false;
        // Returns false when not connected, otherwise the result of publishing on the classroom
        // topic.
        return _meeting.PublishJsonData("classroom", JsonSerializer.Serialize(payload));
    }

    /// <summary>
    /// Annotations use the separate annot topic. Blank JSON or a disconnected engine returns false
    /// without publishing.
    /// </summary>
    public bool PublishAnnotationData(string json)
        => _connected && !string.IsNullOrWhiteSpace(json) && _meeting.PublishJsonData("annot", json);
    #endregion

    #region 内部实现
    /// <summary>
    /// Called once from the constructor, before any connect can start.
    /// </summary>
    private void WireMeeting()
    {
        _meeting.ParticipantsChanged += OnParticipantsChanged;
        _meeting.LocalMediaChanged += OnLocalMediaChanged;
        _meeting.LocalScreenShareChanged += OnLocalScreenShareChanged;
        _meeting.RemoteScreenChanged += OnRemoteScreenChanged;
        _meeting.RemoteScreenSizeChanged += (w, h) =>
        {
            // Sizes with a non-positive side are not forwarded.
            if (w > 0 && h > 0) RemoteScreenResized?.Invoke(w, h);
        };
        _meeting.RemoteScreenFrame += OnRemoteScreenFrame;
        _meeting.RemoteScreenAudioReceived += OnRemoteScreenAudio;
        _meeting.RemoteCameraFirstFrame += OnRemoteCameraFirstFrame;
        _meeting.ScreenShareWindowFrame += OnScreenShareWindowFrame;
        _meeting.ScreenShareHealth += OnScreenShareHealth;
        _meeting.LocalQualityChanged += OnLocalQualityChanged;
        _meeting.Reconnecting += OnMeetingReconnecting;
        _meeting.Reconnected += OnMeetingReconnected;
        _meeting.Disconnected += OnMeetingDisconnected;
        _meeting.Error += OnMeetingError;
        _meeting.DataReceived += OnMeetingDataReceived;
    }

    private void OnParticipantsChanged(IReadOnlyList<MeetingLiveKitEngine.ParticipantInfo> list)
    {
        // 断线后推来的清单不当作成员变更
        if (!_meeting.IsConnected && _sawSnapshot) return;

        // Events and newly joined users are collected under the lock and raised after it. Handlers
        // therefore run without _stateGate held, in snapshot order.
        var events = new List<NordeLixEvent>();
        var joined = new List<User>();
        bool speakingChanged = false;
        lock (_stateGate)
        {
            // The first accepted snapshot marks every member as initial and adds none to
            // RemoteJoined. Later snapshots raise RemoteJoined only for identities not seen
            // before.
            bool initial = !_sawSnapshot;
            _sawSnapshot = true;
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            var speakingNow = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var p in list)
            {
                var identity = p.Identity ?? "";
                // Empty identities are skipped. The local member only updates _localSpeaking.
                if (identity.Length == 0) continue;
                if (p.IsLocal)
                {
                    if (_localSpeaking != p.IsSpeaking)
                    {
                        _localSpeaking = p.IsSpeaking;
                        speakingChanged = true;
                    }
                    continue;
                }
                // Helper participants and identities without a uid are left out of every map, so
                // no view can be bound to them.
                if (IsIgnoredIdentity(identity)) continue;
                uint uid = UidOf(identity);
                if (uid == 0) continue;

                seen.Add(identity);
                // Overwritten on each snapshot, so a uid follows its current identity.
                _identityByUid[uid] = identity;
                if (_knownIdentities.Add(identity))
                {
                    var user = new User(uid, p.Name ?? "", RoleOf(p), initial);
                    events.Add(new UserJoinedEvent(user));
                    if (!initial) joined.Add(user);
                }

                // Mic state is tracked only while the member has a mic. A change in state or in
                // presence also triggers SpeakingStateChanged.
                if (p.HasMic)
                {
                    bool micOn = !p.MicMuted;
                    if (!_remoteMicOn.TryGetValue(uid, out var prevMic) || prevMic != micOn)
                    {
                        _remoteMicOn[uid] = micOn;
                        speakingChanged = true;
                    }
                }
                else if (_remoteMicOn.Remove(uid))
                {
                    speakingChanged = true;
                }

                // With no prior entry, a member's first snapshot reports Starting or Stopped.
                // After that, only changes are reported.
                bool camOn = !p.CameraMuted;
                if (!_remoteCamOn.TryGetValue(uid, out var prevCam) || prevCam != camOn)
                {
                    _remoteCamOn[uid] = camOn;
                    events.Add(new RemoteVideoStateChangedEvent(uid,
                        camOn ? RemoteVideoState.Starting : RemoteVideoState.Stopped,
                        camOn ? RemoteVideoStateReason.RemoteUnmuted : RemoteVideoStateReason.RemoteMuted));
                }

                if (p.IsSpeaking) speakingNow.Add(identity);
            }

            // Any known identity missing from this snapshot has left: its maps are cleaned and a
            // UserLeftEvent with Quit is queued. The query is materialised first because the set
            // is modified in the loop.
            foreach (var gone in _knownIdentities.Where(i => !seen.Contains(i)).ToList())
            {
                _knownIdentities.Remove(gone);
                uint uid = UidOf(gone);
                if (uid != 0) _identityByUid.Remove(uid);
                _remoteMicOn.Remove(uid);
                _remoteCamOn.Remove(uid);
                events.Add(new UserLeftEvent(uid, UserLeftReason.Quit));
            }

            // The speaking set is replaced only when its members differ, so snapshots with the
            // same speakers do not raise SpeakingStateChanged.
            if (!_speaking.SetEquals(speakingNow))
            {
                _speaking.Clear();
                _speaking.UnionWith(speakingNow);
                speakingChanged = true;
            }
        }

        // Queued events go out first, then RemoteJoined, and SpeakingStateChanged comes last.
        foreach (var evt in events) Emit(evt);
        foreach (var user in joined) RemoteJoined?.Invoke(user);
        if (speakingChanged) SpeakingStateChanged?.Invoke();
    }

    private void OnLocalMediaChanged(bool micOn, bool camOn)
    {
        // Each local media callback emits both the audio and video states with reason 0, even if
        // only one changed.
        Emit(new LocalAudioStateChangedEvent(micOn ? LocalAudioState.Recording : LocalAudioState.Stopped, 0));
        Emit(new LocalVideoStateChangedEvent(camOn ? LocalVideoState.Capturing : LocalVideoState.Stopped, 0));
    }

    private void OnRemoteScreenFrame(byte[] data, int width, int height)
    {
        // The view is read once into a local, so a concurrent AttachRemoteScreenView cannot swap
        // it mid-frame.
        var view = _remoteScreenView;
        if (view == null || width <= 0 || height <= 0) return;
        // 视图暂不接收帧时直接丢帧
        if (!view.CanAcceptFrame) return;
        // Frames are BGRA at 4 bytes per pixel with no padding. For example, 1920x1080 needs
        // stride 7680 and 8,294,400 bytes. A shorter array is dropped; a longer one is copied only
        // up to size.
        int stride = width * 4;
        int size = stride * height;
        if (data.Length < size) return;
        // The pixels are copied into a buffer obtained from the view, so data itself is not handed
        // to the view.
        var buffer = view.RentFrameBuffer(size);
        System.Buffer.BlockCopy(data, 0, buffer, 0, size);
        view.PushBgraFrame(buffer, width, height, stride);
    }

    /// <summary>远端共享音频(PCM):主控端不上报,其余角色转发给订阅方。</summary>
    private void OnRemoteScreenAudio(byte[] pcm, int sampleRate, int channels)
    {
        // A host gets nothing. Every other role receives the PCM as delivered, with its sample
        // rate and channel count.
        if (_localRole == Role.Host) return;
        RemoteScreenAudioReceived?.Invoke(pcm, sampleRate, channels);
    }

    /// <summary>本地共享窗口区域变化,原样转发。</summary>
    private void OnScreenShareWindowFrame(System.Windows.Int32Rect? frame) =>
        ScreenShareWindowFrame?.Invoke(frame);

    /// <summary>共享采集异常并已自动恢复时上报。</summary>
    private void OnScreenShareHealth(string issue) =>
        ScreenShareCaptureHealth?.Invoke(false, "采集已自动恢复:" + issue);

    private void OnLocalQualityChanged(LiveKit.Proto.ConnectionQuality q)
    {
        var quality = MapQuality(q);
        // Emitted for the local uid with the same value as both transmit and receive quality.
        _localNetworkQuality = quality;
        Emit(new NetworkQualityEvent(_localUid, quality, quality));
    }

    private void OnMeetingReconnecting()
    {
        _connected = false;
        // The room id comes from JoinOptions once joined, otherwise from the credentials. Elapsed
        // is always 0.
        Emit(new ReconnectingEvent(_options?.RoomId ?? _credentials.Room, _localUid, 0));
    }

    private void OnMeetingReconnected()
    {
        // _connected is restored before RejoinedEvent. Neither reconnect handler emits a
        // ConnectionChangedEvent.
        _connected = true;
        Emit(new RejoinedEvent(_options?.RoomId ?? _credentials.Room, _localUid, 0));
    }

    private void OnMeetingDisconnected()
    {
        // Media and speaking state are cleared but identities are kept. Snapshots are ignored
        // while disconnected, so the next accepted one reports camera states again without new
        // UserJoined events.
        _connected = false;
        _localNetworkQuality = NetworkQuality.Unknown;
        lock (_stateGate)
        {
            _remoteCamOn.Clear();
            _remoteMicOn.Clear();
            _speaking.Clear();
            _localSpeaking = false;
        }
        SpeakingStateChanged?.Invoke();
        Emit(new ConnectionChangedEvent(ConnectionState.Disconnected, ConnectionChangedReason.Interrupted));
    }

    private void OnMeetingError(string message)
    {
        // Messages starting with 摄像头 (camera) are classified as camera errors; all others get
        // source None.
        var source = message.StartsWith("摄像头", System.StringComparison.Ordinal)
            ? NordeLixErrorSource.Camera
            : NordeLixErrorSource.None;
        Emit(new NordeLixErrorEvent(new NordeLixError(-1, message, source)));
    }

    private void OnMeetingDataReceived(string type, JsonElement json, string senderIdentity)
    {
        // Data from helper participants is ignored. senderUid is 0 when the identity has no
        // numeric part, and it serves only as the fallback for from.
        if (IsIgnoredIdentity(senderIdentity)) return;
        uint senderUid = UidOf(senderIdentity);
        try
        {
            // The kind comes from the JSON t field, else from the type argument. A non-object
            // payload gives null and matches no case.
            string? kind = json.ValueKind != JsonValueKind.Object
                ? null
                : json.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString()
                    : string.IsNullOrEmpty(type) ? null : type;

            switch (kind)
            {
                case "chat":
                {
                    var text = ReadString(json, "text");
                    // Chat without text is dropped.
                    if (string.IsNullOrEmpty(text)) break;
                    uint from = ReadFrom(json, senderUid);
                    var name = ReadString(json, "name");
                    Role? role = json.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String
                        ? RoleWire.Parse(r.GetString())
                        : null;
                    // ts is read in milliseconds. When it is missing or not numeric, the local
                    // current time is used instead.
                    double timestamp = json.TryGetProperty("ts", out var tsElement) && tsElement.TryGetDouble(out var tsMs)
                        ? tsMs / 1000d
                        : System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;
                    Emit(new ChatMessageEvent(new Message(text, from, timestamp, name, role)));
                    break;
                }
                case "hand":
                {
                    // Unknown actions are dropped rather than mapped to a default.
                    HandSignal? signal = ReadString(json, "a") switch
                    {
                        "raise" => HandSignal.Raise,
                        "lower" => HandSignal.Lower,
                        "dismiss" => HandSignal.Dismiss,
                        _ => null,
                    };
                    if (!signal.HasValue) break;
                    Emit(new HandSignalEvent(ReadFrom(json, senderUid), signal.Value));
                    break;
                }
                // End and away read no other field than from.
                case "end":
                    Emit(new ClassEndedEvent(ReadFrom(json, senderUid)));
                    break;
                case "away":
                    Emit(new HostAwayEvent(ReadFrom(json, senderUid)));
                    break;
            }
        }
        catch (JsonException) { }
    }

    private static string? ReadString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// from must fit a uint32. A negative, fractional or string value falls back to the sender's
    /// parsed uid.
    /// </summary>
    private static uint ReadFrom(JsonElement obj, uint fallback)
        => obj.TryGetProperty("from", out var value) && value.TryGetUInt32(out var uid) ? uid : fallback;

    // 事件同时写入 Events 通道,并在 UI 线程(若有)上转给 Delegate
    private void Emit(NordeLixEvent evt)
    {
        // The channel write happens synchronously. Delegate is captured now, so replacing it does
        // not redirect events already queued on the dispatcher.
        _events.Writer.TryWrite(evt);
        var target = Delegate;
        if (target == null) return;
        var app = System.Windows.Application.Current;
        // Without a WPF Application, the delegate is called on the emitting thread, which may be a
        // background thread.
        if (app == null)
        {
            DispatchToDelegate(target, evt);
            return;
        }
        // BeginInvoke queues without waiting, so the dispatcher delivers events in the order they
        // were emitted.
        app.Dispatcher.BeginInvoke(new System.Action(() => DispatchToDelegate(target, evt)));
    }

    private void DispatchToDelegate(INordeLixEngineDelegate target, NordeLixEvent evt)
    {
        // Maps each event record onto the matching delegate callback, passing this engine as the
        // sender.
        switch (evt)
        {
            case JoinedEvent joined:
                target.DidJoin(this, joined.RoomId, joined.Uid, joined.Role);
                break;
            case UserJoinedEvent userJoined:
                target.UserJoined(this, userJoined.User);
                break;
            case UserLeftEvent userLeft:
                target.UserLeft(this, userLeft.Uid, userLeft.Reason);
                break;
            case NordeLixErrorEvent error:
                target.DidError(this, error.Error);
                break;
            case ConnectionChangedEvent connection:
                target.ConnectionChanged(this, connection.State, connection.Reason);
                break;
            case ReconnectingEvent reconnecting:
                target.Reconnecting(this, reconnecting.RoomId, reconnecting.Uid, reconnecting.Elapsed);
                break;
            case RejoinedEvent rejoined:
                target.Rejoined(this, rejoined.RoomId, rejoined.Uid, rejoined.Elapsed);
                break;
            case RemoteVideoStateChangedEvent remoteVideo:
                target.RemoteVideoStateChanged(this, remoteVideo.Uid, remoteVideo.State, remoteVideo.Reason);
                break;
            case NetworkQualityEvent quality:
                target.NetworkQuality(this, quality.Uid, quality.Tx, quality.Rx);
                break;
            case LocalAudioStateChangedEvent localAudio:
                target.LocalAudioStateChanged(this, localAudio.State, localAudio.Reason);
                break;
            case LocalVideoStateChangedEvent localVideo:
                target.LocalVideoStateChanged(this, localVideo.State, localVideo.Reason);
                break;
            case ChatMessageEvent chat:
                target.ChatMessage(this, chat.Message);
                break;
            case HandSignalEvent hand:
                target.HandSignal(this, hand.Uid, hand.Signal);
                break;
            case ClassEndedEvent ended:
                target.ClassEnded(this, ended.Uid);
                break;
            case HostAwayEvent away:
                target.HostAway(this, away.Uid);
                break;
        }
    }

    // 录制、识别、共享与巡课等辅助参会方不计入成员
    private static bool IsIgnoredIdentity(string identity)
        => string.IsNullOrEmpty(identity)
           || identity.StartsWith("recorder-", System.StringComparison.OrdinalIgnoreCase)
           || identity.StartsWith("asr-", System.StringComparison.OrdinalIgnoreCase)
           || identity.StartsWith("screen-", System.StringComparison.OrdinalIgnoreCase)
           || identity.StartsWith("inspect-", System.StringComparison.OrdinalIgnoreCase);

    // identity 形如 "xxx-123" 或 "123"
    private static uint UidOf(string identity)
    {
        if (string.IsNullOrEmpty(identity)) return 0;
        // Takes the digits after the last dash, else the whole string. host-42 gives 42, 123 gives
        // 123, and a-b gives 0 because neither part parses. 0 marks an unusable identity.
        int dash = identity.LastIndexOf('-');
        if (dash >= 0 && uint.TryParse(identity.Substring(dash + 1), out var suffixUid))
            return suffixUid;
        return uint.TryParse(identity, out var uid) ? uid : 0;
    }

    private Role RoleOf(MeetingLiveKitEngine.ParticipantInfo p)
    {
        // Role text is uppercased before parsing. With no parsable role, the host- and
        // participant- prefixes decide.
        var parsed = RoleWire.Parse(p.Role?.ToUpperInvariant());
        if (parsed.HasValue) return parsed.Value;
        if (p.Identity.StartsWith("host-", System.StringComparison.OrdinalIgnoreCase)) return Role.Host;
        if (p.Identity.StartsWith("participant-", System.StringComparison.OrdinalIgnoreCase)) return Role.Participant;
        // Otherwise the member is assumed to have the opposite of the local role: a participant
        // sees unknown members as Host, and a host sees them as Participant.
        return _localRole != Role.Host ? Role.Host : Role.Participant;
    }

    /// <summary>
    /// Any role other than Host is sent as participant.
    /// </summary>
    private static string RoleName(Role role) => role == Role.Host ? "host" : "participant";

    /// <summary>
    /// Qualities other than the three listed map to Unknown.
    /// </summary>
    private static NetworkQuality MapQuality(LiveKit.Proto.ConnectionQuality quality) => quality switch
    {
        LiveKit.Proto.ConnectionQuality.QualityExcellent => NetworkQuality.Excellent,
        LiveKit.Proto.ConnectionQuality.QualityGood => NetworkQuality.Good,
        LiveKit.Proto.ConnectionQuality.QualityPoor => NetworkQuality.Poor,
        _ => NetworkQuality.Unknown,
    };
    #endregion
}
