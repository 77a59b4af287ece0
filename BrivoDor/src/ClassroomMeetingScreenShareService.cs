/*
 * Adapts the classroom meeting engine to IScreenShare so one object can either send this end's
 * screen or render a peer's share, depending on the configured role. Start records the config,
 * subscribes once to the engine's share events and then attaches a receive view or starts capture.
 * Engine events are marshalled to the UI thread, except shared audio, and are forwarded to
 * Delegate only while the role they belong to is active. Stop clears the config and the running
 * flag first, so any callbacks still queued are dropped.
 */
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 课堂会议共享:把 <see cref="ClassroomMeetingEngine"/> 的屏幕帧通道挂成统一协议的
/// <see cref="IScreenShare"/>。
///
/// <para><b>为什么要包一层,而不是让 Controller 直连引擎</b>:统一屏幕共享入口
/// (<see cref="ScreenShareService"/>)驱动的对象是 <see cref="IScreenShare"/>,三种 LiveKit
/// 会议通道(普通会议 WebRTC / 1v1 / 课堂会议)共用一条共享 UI 链路,换启动路径不能动
/// 共享入口上层一行。本类只做适配,不含任何新协议逻辑。</para>
///
/// <para><b>与旧入口的关系</b>:课堂会议的共享入口 <c>LiveKitMeetingController.ShareScreen()</c>
/// 仍直驱引擎、回调矩阵不变;本类只服务统一入口 Start/Stop 这条路径,
/// 两边共用同一引擎/同一会话态,互不覆盖。</para>
/// </summary>
public sealed class ClassroomMeetingScreenShareService : IScreenShare, IDisposable
{
    private readonly ClassroomMeetingEngine _engine;
    private ScreenShareConfig? _config;
    private ScreenShareView? _receiveView;
    private System.Windows.FrameworkElement? _localPreview;
    private bool _hooked;
    /// <summary>
    /// Volatile because the engine's event threads and posted UI callbacks read it; Stop clears it
    /// so events that arrive late are ignored.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;

    public ClassroomMeetingScreenShareService(ClassroomMeetingEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public IScreenShareDelegate? Delegate { get; set; }

    public void Start(ScreenShareConfig config)
    {
        if (_disposed) return;
        // 重入保护:上一轮会话未停干净先停
        if (_config is not null)
        {
            NordeLixLog.D("screen(classroom-meeting): 上一会话仍在跑,先 Stop() 再起新会话");
            // Stop posts DidStop for the old session before the new one reports anything.
            Stop();
        }
        _config = config;
        Hook();
        _running = true;

        if (config.Role == ScreenShareRole.Receiver)
        {
            // 接收端:挂渲染面等对端轨道到达
            var view = _receiveView ??= new ScreenShareView();
            // Uses the same lazily created view that CreateReceiveView hands out, so the element
            // the caller placed on screen is the one the engine renders into.
            _engine.AttachRemoteScreenView(view);
            UiThread.Post(() => Delegate?.DidConnect(this, config.RoomId));
            // 入会前对端已在共享时补发一次 DidStartRemoteShare
            if (_engine.TryGetRemoteScreenSession(out var existedLater) && existedLater.Length > 0)
            {
                NordeLixLog.D($"screen(classroom-meeting): 接收端启动时对端已在共享 sid={existedLater}");
                UiThread.Post(() => Delegate?.DidStartRemoteShare(this, existedLater));
            }
            NordeLixLog.D($"screen(classroom-meeting): 接收端已挂载 room={config.RoomId}");
            return;
        }

        // 发送端:入教室后才推流
        if (!_engine.IsConnected)
        {
            NordeLixLog.D("screen(classroom-meeting): 未入教室,不能发起共享");
            // Clear the session state so a later Stop takes the no-config path and posts no
            // DidStop for a share that never began.
            _config = null;
            _running = false;
            UiThread.Post(() => Delegate?.DidError(
                this, new NordeLixError(-1, "未进入教室,无法共享屏幕")));
            return;
        }
        // 本端 view 挂到 engine,本端看得到自己共享什么
        _engine.AttachLocalScreenPreview(_localPreview as ScreenShareView);
        // A window id takes priority over a display id; if both are zero the primary display is
        // shared.
        var target = config.ShareWindowId != nint.Zero ? "窗口"
                   : config.ShareDisplayId != nint.Zero ? "指定显示器" : "主显示器";
        NordeLixLog.D($"screen(classroom-meeting): 发送端启动 target={target} room={config.RoomId} " +
                      $"session={config.SessionId ?? "无"}");
        _engine.StartScreenShare(config);
        // DidStart 由采集成功后的 ScreenShareStarted 事件触发(见 OnScreenShareStarted),不在此同步发。
    }

    public void Stop()
    {
        // State is cleared before the engine calls, so the role gates read inactive in any
        // callback already queued.
        var config = _config;
        _config = null;
        _running = false;
        if (config is null)
        {
            // With no active session, both sides are torn down on the engine and no DidStop is
            // raised.
            _engine.StopScreenShare();
            _engine.AttachRemoteScreenView(null);
            return;
        }
        if (config.Role == ScreenShareRole.Sender)
        {
            _engine.StopScreenShare();
        }
        else
        {
            _engine.AttachRemoteScreenView(null);
        }
        UiThread.Post(() => Delegate?.DidStop(this));
        NordeLixLog.D($"screen(classroom-meeting): 已停止 role={(config.Role == ScreenShareRole.Sender ? "sender" : "receiver")}");
    }

    public System.Windows.FrameworkElement CreateReceiveView() =>
        _receiveView ??= new ScreenShareView();

    public void SetLocalPreview(System.Windows.FrameworkElement view)
    {
        _localPreview = view;
        _engine.AttachLocalScreenPreview(view as ScreenShareView);
    }

    #region engine 事件桥接

    private void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        _engine.ScreenShareStarted += OnScreenShareStarted;
        _engine.ScreenShareFailed += OnScreenShareFailed;
        _engine.ScreenShareResized += OnScreenShareResized;
        _engine.ScreenShareWindowFrame += OnScreenShareWindowFrame;
        _engine.ScreenShareCaptureHealth += OnScreenShareCaptureHealth;
        _engine.ScreenShareFrameRate += OnScreenShareFrameRate;
        _engine.RemoteScreenShareStarted += OnRemoteScreenShareStarted;
        _engine.RemoteScreenShareEnded += OnRemoteScreenShareEnded;
        _engine.RemoteScreenResized += OnRemoteScreenResized;
        _engine.RemoteScreenAudioReceived += OnRemoteScreenAudioReceived;
    }

    private void Unhook()
    {
        if (!_hooked) return;
        _hooked = false;
        _engine.ScreenShareStarted -= OnScreenShareStarted;
        _engine.ScreenShareFailed -= OnScreenShareFailed;
        _engine.ScreenShareResized -= OnScreenShareResized;
        _engine.ScreenShareWindowFrame -= OnScreenShareWindowFrame;
        _engine.ScreenShareCaptureHealth -= OnScreenShareCaptureHealth;
        _engine.ScreenShareFrameRate -= OnScreenShareFrameRate;
        _engine.RemoteScreenShareStarted -= OnRemoteScreenShareStarted;
        _engine.RemoteScreenShareEnded -= OnRemoteScreenShareEnded;
        _engine.RemoteScreenResized -= OnRemoteScreenResized;
        _engine.RemoteScreenAudioReceived -= OnRemoteScreenAudioReceived;
    }

    private bool SenderActive => _running && _config?.Role == ScreenShareRole.Sender;
    private bool ReceiverActive => _running && _config?.Role == ScreenShareRole.Receiver;

    private void OnScreenShareStarted()
    {
        // Read before posting, because Stop may clear _config by the time the UI callback runs.
        var roomId = _config?.RoomId ?? "";
        UiThread.Post(() =>
        {
            if (!SenderActive) return;
            Delegate?.DidConnect(this, roomId);
            Delegate?.DidStart(this);
        });
    }

    private void OnScreenShareFailed(NordeLixError error) =>
        UiThread.Post(() => { if (_running) Delegate?.DidError(this, error); });

    private void OnScreenShareResized(int width, int height) =>
        UiThread.Post(() => { if (SenderActive) Delegate?.DidResize(this, width, height); });

    private void OnScreenShareWindowFrame(System.Windows.Int32Rect? frame) =>
        UiThread.Post(() => { if (SenderActive) Delegate?.DidTrackWindowFrame(this, frame); });

    private void OnScreenShareCaptureHealth(bool healthy, string reason) =>
        UiThread.Post(() => { if (SenderActive) Delegate?.DidUpdateCaptureHealth(this, healthy, reason); });

    private void OnScreenShareFrameRate(int targetFps, double achievedFps, double motionEnergy, bool congestionHeld) =>
        UiThread.Post(() => { if (SenderActive) Delegate?.DidUpdateFrameRate(this, targetFps, achievedFps, motionEnergy, congestionHeld); });

    private void OnRemoteScreenShareStarted(string sessionId)
    {
        UiThread.Post(() =>
        {
            if (SenderActive)
            {
                // 替换只在单发布者拓扑(SingleSharePublisher)下成立:多发布者拓扑下远端新轨
                // 到达不代表本端共享应停止。
                if (!_engine.SingleSharePublisher) return;
                // 新源时间闸:本端刚开始共享(≤3s)时到达的对端轨道事件忽略,避免误停本次合法共享。
                var age = LocalShareAgeSeconds();
                // A null age (unparseable session id) does not match the pattern, so the gate does
                // not apply and replacement goes ahead. At 2.1 s the event is ignored; at 5.0 s it
                // replaces.
                if (age is <= 3)
                {
                    NordeLixLog.D($"screen(classroom-meeting): 本端刚起共享({age:F1}s),忽略对端旧轨事件 sid={sessionId}");
                    return;
                }
                // 对端开新的共享 → 通知上层由远端共享替换本端发送
                var mine = _config?.SessionId ?? "";
                NordeLixLog.D($"screen(classroom-meeting): 远端共享替换本端发送 old={mine} new={sessionId}");
                Delegate?.DidReplaceShare(this, mine, sessionId);
            }
            else if (ReceiverActive)
            {
                Delegate?.DidStartRemoteShare(this, sessionId);
            }
        });
    }

    /// 本端当前共享会话已进行的秒数(sessionId 末段为毫秒时间戳);解析不到 null。
    private double? LocalShareAgeSeconds()
    {
        var sid = _config?.SessionId;
        // Reads the part after the last dash as Unix milliseconds. For "share-1000" with the clock
        // at 4500 ms, the age is 3.5 s. A trailing dash, a non-number or a value of zero or less
        // gives null.
        if (string.IsNullOrEmpty(sid)) return null;
        var dash = sid.LastIndexOf('-');
        if (dash < 0 || dash == sid.Length - 1) return null;
        if (!long.TryParse(sid[(dash + 1)..], out var ms) || ms <= 0) return null;
        return (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) / 1000.0;
    }

    private void OnRemoteScreenShareEnded(string sessionId)
    {
        UiThread.Post(() =>
        {
            if (!ReceiverActive) return;
            // Clears the last remote frame so the view does not keep showing a share that has
            // ended.
            _receiveView?.Clear();
            Delegate?.DidEndRemoteShare(this, sessionId);
        });
    }

    private void OnRemoteScreenResized(int width, int height) =>
        UiThread.Post(() => { if (ReceiverActive) Delegate?.DidResize(this, width, height); });

    private void OnRemoteScreenAudioReceived(byte[] pcm, int sampleRate, int channels)
    {
        // 接收端把远端共享音频回调原样转发
        if (!ReceiverActive) return;
        // Not posted to the UI thread, so the delegate receives the audio on whichever thread
        // raised the engine event.
        Delegate?.DidReceiveShareAudio(this, pcm, sampleRate, channels);
    }

    #endregion

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Stop, so a Start attempted afterwards returns at once.
        _disposed = true;
        Stop();
        Unhook();
        // engine 是外部共享实例,不在此 Dispose(生命周期归 ClassroomMeetingEngine 所有者)
    }
}
