/*
 * Defines the classroom engine contract that the UI drives: role, join and leave, local and remote
 * video bound to window handles, mic and camera toggles, audio devices and classroom signals.
 * Results come back two ways, through the optional Delegate, whose callbacks all default to doing
 * nothing, and through the Events channel reader. Device-enumeration support and the
 * virtual-background calls have default bodies, so an implementation overrides them only when it
 * behaves differently.
 */
using System.Collections.Generic;
using System.Threading.Channels;

namespace NordeLix;

/// <summary>
/// 课堂引擎抽象。对等协议:INordeLixEngine.swift。Windows 侧只保留自研 LiveKit 实现
/// (LiveKitEngine),旧的第三方 RTC / Mock 实现已移除。
/// 事件以 <see cref="ChannelReader{T}"/> 流推出(无界通道,写者不阻塞),由消费方(多为 UI/协程)排空。
/// </summary>
public interface INordeLixEngine : IDisposable
{
    // Swift 用 weak delegate;Windows 改为可选的强引用,消费方用完需置 null 防泄漏。
    INordeLixEngineDelegate? Delegate { get; set; }

    /// <summary>事件流(单消费者)。引擎所有回调折算为 <see cref="NordeLixEvent"/> 顺序投递。</summary>
    ChannelReader<NordeLixEvent> Events { get; }

    /// <summary>
    /// The role is set by its own call rather than inside JoinOptions, and it comes back in
    /// ConnectedEvent and DidJoin.
    /// </summary>
    void SetRole(Role role);

    NetworkQuality LocalNetworkQuality { get; }

    void JoinRoom(JoinOptions options);

    void LeaveClassroom();

    void SetupLocalVideo(IntPtr hwnd);

    /// <summary>
    /// Binds a window handle to one remote uid; MuteRemoteVideo addresses that same uid key.
    /// </summary>
    void SetupRemoteVideo(IntPtr hwnd, uint uid);

    void SwitchCamera();

    void MuteRemoteVideo(uint uid, bool mute);

    void SetMicEnabled(bool enabled);

    void SetCameraEnabled(bool enabled);

    /// <summary>默认 true。</summary>
    bool SupportsDeviceEnumeration => true;

    /// <summary>按设备类型查询是否支持枚举;默认沿用 <see cref="SupportsDeviceEnumeration"/>。</summary>
    bool SupportsDeviceEnumerationFor(DeviceType type) => SupportsDeviceEnumeration;

    /// <summary>
    /// Callers can check SupportsDeviceEnumerationFor first; its default only mirrors the single
    /// SupportsDeviceEnumeration flag for every device type.
    /// </summary>
    IReadOnlyList<Device> EnumerateDevices(DeviceType type);

    bool SetRecordingDevice(string deviceId);

    bool SetPlaybackDevice(string deviceId);

    // MARK: 聊天 / 举手

    bool SendChatMessage(Message message);

    /// <summary>
    /// Each send method has a matching event record and delegate callback, such as HandSignalEvent
    /// and HandSignal, and reports with a bool instead of throwing.
    /// </summary>
    bool SendHandSignal(HandSignal signal);

    /// <summary>发"结束课堂"信号(教师广播,离开课堂 → 学生端弹"课程已结束")。</summary>
    bool SendEndSignal();

    /// <summary>教师发"班主任请前往教务处"信号(学生端弹提示)。</summary>
    bool SendHostAwaySignal();

    // MARK: 视频背景(对等 Swift videoBackgroundImage。默认 no-op)

    void SetVirtualBackground(string id) { }
    /// <summary>
    /// Both background members default to no-ops, so an engine without background support still
    /// satisfies the interface.
    /// </summary>
    void RefreshVirtualBackgroundImage() { }

    // MARK: Lifecycle

    /// <summary>释放引擎资源并结束事件流。</summary>
    void Destroy();
}

/// <summary>
/// 课堂引擎事件回调 —— 对等 INordeLixEngineDelegate。所有成员 default-empty(DefaultInterfaceMethods),
/// 对齐 Swift protocol extension 的 open default。实现方按需 override。
/// </summary>
public interface INordeLixEngineDelegate
{
    void DidJoin(INordeLixEngine engine, string roomId, uint uid, Role role) { }

    void UserJoined(INordeLixEngine engine, User user) { }

    void UserLeft(INordeLixEngine engine, uint uid, UserLeftReason reason) { }

    void DidError(INordeLixEngine engine, NordeLixError error) { }

    void ConnectionChanged(INordeLixEngine engine, ConnectionState state, ConnectionChangedReason reason) { }

    void Reconnecting(INordeLixEngine engine, string roomId, uint uid, int elapsed) { }

    void Rejoined(INordeLixEngine engine, string roomId, uint uid, int elapsed) { }

    void RemoteVideoStateChanged(INordeLixEngine engine, uint uid, RemoteVideoState state, RemoteVideoStateReason reason) { }

    void NetworkQuality(INordeLixEngine engine, uint uid, NetworkQuality tx, NetworkQuality rx) { }

    /// <summary>
    /// Here the reason is a raw int, not an enum like the connection and remote-video reasons.
    /// </summary>
    void LocalAudioStateChanged(INordeLixEngine engine, LocalAudioState state, int reason) { }

    void LocalVideoStateChanged(INordeLixEngine engine, LocalVideoState state, int reason) { }

    void ChatMessage(INordeLixEngine engine, Message message) { }

    void HandSignal(INordeLixEngine engine, uint uid, HandSignal signal) { }

    void ClassEnded(INordeLixEngine engine, uint uid) { }

    void HostAway(INordeLixEngine engine, uint uid) { }
}
