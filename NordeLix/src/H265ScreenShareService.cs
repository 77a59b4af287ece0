/*
 * Runs one side of a screen share per Start call. As sender, it captures a window or display, lets
 * an adaptive frame-rate controller decide which frames to keep, converts BGRA to YUV420P and
 * HEVC-encodes them in a loop, and sends packets plus optional loopback audio over the transport.
 * As receiver, it queues incoming packets, paces their release, identifies H.265 or H.264 from NAL
 * headers, decodes, and posts BGRA frames to a ScreenShareView. Sender state is serialized by
 * _senderLock and a session generation number, so callbacks from a stopped or replaced session
 * drop out. A timer asks the peer for a fresh GOP when the received picture stays stuck.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows;
using FFmpeg.AutoGen;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace NordeLix;

/// <summary>
/// One instance serves either role; Start picks it from the config, and the other role's fields
/// stay at their reset values. Most delegate callbacks are posted to the UI thread through
/// UiThread.Post.
/// </summary>
public sealed class H265ScreenShareService : IScreenShare
{
    /// <summary>
    /// Guards the encoder, converter, channel and capture fields against the UI thread, the capture
    /// callback and the encode loop. The receiver also decodes under it, so Stop cannot dispose the
    /// decoder mid-frame.
    /// </summary>
    readonly object _senderLock = new();
    ScreenShareConfig _config;
    volatile bool _running;
    /// <summary>
    /// Bumped on every sender start and teardown; EncodeLoopAsync captures the value at start and
    /// quits as soon as the field differs.
    /// </summary>
    int _sessionGeneration;
    int _senderToken;   // 拒绝迟到的 post:stop/换 session 后作废
    Win32ScreenCapture _capture;
    FfmpegCodec.HevcEncoderSession _encoder;

    /// 诊断开关:收帧后跳过全部位图转换与渲染,判断开销究竟卡在解码还是转换+渲染。
    public static bool DebugSkipRender;

    /// <summary>
    /// Scales captured BGRA at source size to YUV420P at encode size. It is swapped together with
    /// _encoder on resize, and the encode loop uses the pair only while both still equal the
    /// fields.
    /// </summary>
    FfmpegCodec.ColorConverter _bgraToYuv;
    /// <summary>
    /// Holds at most two frames and drops the oldest, so a slow encoder skips stale captures
    /// instead of queuing latency.
    /// </summary>
    Channel<CapturedFrame> _encodeChannel;
    // 当前实际送编的编码尺寸。
    int _currentEncodeW;
    int _currentEncodeH;
    Task _encodeTask;
    int _framesSent;
    WindowGeometryPoller _geometryPoller;
    /// <summary>
    /// Set by CreateReceiveView; while it is null, decoded frames are not converted for preview.
    /// </summary>
    ScreenShareView _receiveView;
    /// 采集内容连续纯黑判定:16×9 网格采样,亮度 <16 视为黑格,≥99% 黑格即判定纯黑。
    /// 必须先连续 ≥4s 纯黑才报问题(切换瞬间会黑屏数秒);画面一恢复(连续 2s 非黑)即清除。
    const int BlackGridW = 16, BlackGridH = 9;
    const int BlackLuma = 16;
    const double BlackRatio = 0.99;      // 容忍 ≤1% 亮格(光标等)
    const long BlackConfirmMs = 4000;
    const long BlackClearMs = 2000; // 画面恢复后 DidUpdateCaptureHealth(true)
    long _lastEncLogMs;          // encodeLoop 入口日志节流
    AdaptiveFrameRate _adaptiveFps;
    Func<bool> _captureGate;
    nint _activeShareWindow;
    /// <summary>
    /// Black-screen hysteresis state for DetectBlackContent; a zero timestamp means no black or
    /// non-black run is in progress.
    /// </summary>
    bool _contentBlack;
    long _blackSinceMs;
    long _nonBlackSinceMs;
    long _lastBlackLogMs;
    /// <summary>
    /// Volatile because the capture callback compares every frame against these while
    /// RebuildEncoderLocked updates them on the UI thread.
    /// </summary>
    volatile int _currentSrcW, _currentSrcH;
    FfmpegCodec.HevcDecoderSession _decoder;
    FfmpegCodec.ColorConverter _yuvToBgra;
    /// <summary>
    /// -1 stands for no format yet; later, a change in the decoder's output format rebuilds
    /// _yuvToBgra.
    /// </summary>
    AVPixelFormat _yuvToBgraFmt = (AVPixelFormat)(-1);
    Channel<byte[]> _decodeChannel;
    Task _decodeTask;
    /// <summary>
    /// The parameter sets the current decoder was built from; a keyframe carrying different bytes
    /// rebuilds the decoder.
    /// </summary>
    byte[] _currentSps, _currentPps;
    /// <summary>
    /// Null until a packet's NAL headers identify H.265 or H.264; Stop resets it.
    /// </summary>
    ShareCodec? _currentCodec;
    /// <summary>
    /// Both this and _gopPoisoned force the next packet that carries parameter sets to rebuild the
    /// decoder.
    /// </summary>
    bool _decodeStalled;
    int _decodedW, _decodedH;
    int _framesReceived;
    int _decodedFrames;
    int _framesSkippedNoDecoder;
    long _lastSkipLogMs;
    /// 接收端渲染硬节奏与发送端帧率上限对齐,超量 UI 投递会卡死消息泵、拖垮会话保活。
    const int DecodeQueueCapacity = 12;
    /// <summary>
    /// Each pacer wait sleeps at most 50 ms before the delay is recomputed, and an empty queue is
    /// polled every 15 ms.
    /// </summary>
    const int PacerMaxSleepMs = 50;
    const int PacerIdlePollMs = 15;
    /// <summary>
    /// Fed arrival times by the transport callback and release times by the decode loop; reset at
    /// each receiver start.
    /// </summary>
    readonly ReceiveFramePacer _receivePacer = new(150, 1000);
    long _lastPreviewAtMs;
    /// <summary>
    /// The first two are written from the transport callback through Interlocked. _dropsHandled is
    /// the decode side's record of how many drops have already caused poisoning.
    /// </summary>
    long _framesFromTransport, _framesDroppedInChannel, _dropsHandled;
    bool _gopPoisoned;
    long _poisonSkipped, _uiBusySkips, _decodeNullFrames, _stallMarks;
    /// <summary>
    /// Cumulative milliseconds; LogReceiveDiag divides them by frames consumed to get averages.
    /// </summary>
    long _decodeMsTotal, _convertMsTotal, _loopMsTotal;
    long _lastDiagMs, _diagFramesAtLastLog, _diagArrivalsAtLastLog;
    /// <summary>
    /// Text of the current receive health warning, or null when healthy. It is set by the
    /// native-library self-check or the first decode failure and cleared by the next successfully
    /// decoded frame.
    /// </summary>
    volatile string _receiveProblem;
    long _lastDecodeErrorLogMs;
    int _decodeFailures;

    /// <summary>
    /// Every use is null-conditional, so the service runs without a delegate.
    /// </summary>
    public IScreenShareDelegate Delegate { get; set; }

    // MARK: - 画面恢复看门狗
    //
    // 接收端解码因关键帧丢失/GOP 毒化/停滞而不能渲染时标记"需要重画",之后必须等到下一个
    // 关键帧才能恢复;对端不会自行重推关键帧时画面就会卡住。
    //
    // 兜底动作:标记后若 [ResyncStallMs] 仍未恢复正常解码,在对端声明在场共享的前提下通过
    // Transport.RequestResync() 索一份当前 GOP;节流 [ResyncMinIntervalMs]。
    const int ResyncStallMs = 1500;
    const int ResyncMinIntervalMs = 3000;
    /// <summary>
    /// Keeps _needRedrawSinceMs and _lastResyncAtMs consistent between MarkNeedsRedraw on the
    /// decode side and the timer tick on a pool thread.
    /// </summary>
    readonly object _resyncLock = new();
    /// 需要重画:解码因关键帧丢失/GOP 毒化/停滞而不能渲染,等下一个关键帧。
    volatile bool _needRedraw;
    long _needRedrawSinceMs;
    /// 上次向对端送的 resync-request 时刻(节流)。
    long _lastResyncAtMs;
    /// 对端是否声明在场共享(resync 仅在对端共享期间有意义)。
    volatile bool _peerSharing;
    System.Threading.Timer _resyncTimer;

    /// <summary>
    /// Each call restarts the stall clock. A resync is therefore requested only after 1500 ms pass
    /// since the latest mark without a decoded frame clearing the flag.
    /// </summary>
    void MarkNeedsRedraw(string why)
    {
        lock (_resyncLock)
        {
            _needRedraw = true;
            _needRedrawSinceMs = Environment.TickCount64;
        }
        NordeLixLog.D("receiver: 需要重画 —— " + why);
    }

    /// <summary>
    /// Called after each decoded frame; the timestamps are left as they are, and the next mark
    /// overwrites them.
    /// </summary>
    void ClearNeedsRedraw() => _needRedraw = false;

    /// <summary>
    /// Ticks every 500 ms, starting 500 ms after arming. keepState preserves a share-start or
    /// redraw mark that was recorded before arming.
    /// </summary>
    void ArmResyncWatchdog()
    {
        StopResyncWatchdog(keepState: true);
        _resyncTimer = new System.Threading.Timer(_ => ResyncWatchdogTick(), null, dueTime: 500, period: 500);
    }

    /// <summary>
    /// Without keepState, as called from Stop, it also forgets that the peer was sharing and any
    /// pending redraw, so nothing fires in a later session.
    /// </summary>
    void StopResyncWatchdog(bool keepState = false)
    {
        _resyncTimer?.Dispose();
        _resyncTimer = null;
        if (!keepState) { _peerSharing = false; _needRedraw = false; }
    }

    /// <summary>
    /// Worked timing: with a mark at t=0 and ticks at 500, 1000 and 1500 ms after it, the first two
    /// return early and the third sends a request. If the picture is still stuck, the next request
    /// can go out no earlier than 4500.
    /// </summary>
    void ResyncWatchdogTick()
    {
        // Unlocked early exit. The flag is checked again under the lock because the decode side
        // may clear it or re-mark in between.
        if (!_running || !_peerSharing || !_needRedraw) return;
        var now = Environment.TickCount64;
        lock (_resyncLock)
        {
            if (!_needRedraw || now - _needRedrawSinceMs < ResyncStallMs) return;
            if (now - _lastResyncAtMs < ResyncMinIntervalMs) return;
            // 节流起点在这里记:无论发不发得出去,下一个周期内都不重复索要
            _lastResyncAtMs = now;
        }
        // 尽力而为:送不出去也不影响其他链路。
        NordeLixLog.D("receiver: 画面迟迟没恢复,向服务器要当前 GOP(resync)");
        // Copied to a local because Stop may null _config from another thread between the null
        // check and the call.
        var cfg = _config;
        cfg?.Transport.RequestResync();
    }

    public void Start(ScreenShareConfig config)
    {
        NordeLixLog.D($"service start role={(config.Role == ScreenShareRole.Sender ? "sender" : "receiver")} room={config.RoomId}");
        // Stop also bumps _senderToken, so a BeginSender still queued from the previous session
        // gives up when it runs.
        if (_config != null)
        {
            // 同一实例被复用为发送端↔接收端,或换了会话 id:先把旧会话彻底停干净再起新的。
            // Stop 幂等且会清 _config。
            NordeLixLog.D("service start: 上一会话仍在跑,先 Stop() 再起新会话(角色/会话切换)");
            Stop();
        }
        _config = config;
        // Captures this config rather than _config, so the handler reports the role it was
        // registered for; a sender tears down capture and encoding before the delegate hears of
        // it. Stop detaches the handler before closing the transport.
        config.Transport.OnDisconnected = reason =>
        {
            NordeLixLog.D($"service onDisconnected role={(config.Role == ScreenShareRole.Sender ? "sender" : "receiver")} reason={reason?.Reason}");
            if (config.Role == ScreenShareRole.Sender)
                ReleaseSenderResources("transport-disconnect");
            UiThread.Post(() => Delegate?.DidDisconnect(this, reason));
        };
        switch (config.Role)
        {
            case ScreenShareRole.Sender:
                int token;
                // Taken under the lock before connecting; BeginSender compares it later to detect
                // a Stop or another Start that happened while connecting.
                lock (_senderLock) token = ++_senderToken;
                StartSender(config, token);
                break;
            case ScreenShareRole.Receiver:
                StartReceiver(config);
                break;
        }
    }

    public void Stop()
    {
        NordeLixLog.D("service stop() called");
        // Serves both roles. Bumping the token cancels a pending BeginSender, and
        // ReleaseSenderResources clears _running, which also ends the receiver's decode loop.
        lock (_senderLock) _senderToken++;
        ReleaseSenderResources("user-stop");
        lock (_senderLock)
        {
            // Disposed under _senderLock because OnReceivedFrame decodes under the same lock.
            _decoder?.Dispose(); _decoder = null; _yuvToBgra?.Dispose(); _yuvToBgra = null;
        }
        _currentSps = null;
        _currentPps = null;
        _currentCodec = null;
        _decodeStalled = false;
        StopResyncWatchdog();
        // Once the writer is completed, TryWrite calls from a late transport callback fail instead
        // of queuing packets.
        _decodeChannel?.Writer.TryComplete();
        _decodeChannel = null;
        var transport = _config?.Transport;
        if (transport != null) { transport.OnDisconnected = null; transport.Close(); }
        _config = null;
        // Posted so the delegate hears of the stop on the UI thread; the view is cleared so no
        // last frame lingers.
        UiThread.Post(() => { Delegate?.DidStop(this); _receiveView?.Clear(); });
    }

    /// 释放发送端本轮的编码/采集资源。
    /// 多个调用点可能落在不同线程(断开回调、Stop、启动失败),字段清零/置空与 BeginSender 共用
    /// _senderLock 串行化。
    void ReleaseSenderResources(string reason)
    {
        // Each step tolerates fields that are already null, so this can run for a receiver, run
        // twice, or run after a failed start.
        NordeLixLog.D($"sender releaseSenderResources reason={reason}");
        // 音频采集同拆(无活跃共享时只是 no-op):共享内录与采集会话同生命周期。
        StopShareAudioCapture();
        lock (_senderLock)
        {
            DisplaySleepGuard.Release();  // 无条件释放
            // Clearing _running stops the capture callback; the generation bump makes
            // EncodeLoopAsync leave on its next frame.
            _running = false;
            _sessionGeneration++;
            _geometryPoller?.Dispose(); _geometryPoller = null;
            _capture?.Stop(); _capture = null;
            // 采集控制实例随采集一起作废;重建采集会新建实例,控制状态(自适应帧率)
            // 一并从头开始,绝不让旧流遗留状态污染新采集。
            _captureGate = null;
            _adaptiveFps = null;
            _contentBlack = false;
            _blackSinceMs = 0;
            _nonBlackSinceMs = 0;
            _encoder?.Dispose(); _encoder = null; _bgraToYuv?.Dispose(); _bgraToYuv = null;
            // Completing the channel ends the encode loop's await foreach once the queue drains,
            // even if no new frame arrives.
            _encodeChannel?.Writer.TryComplete(); _encodeChannel = null;
            _currentSrcW = 0; _currentSrcH = 0;
            _currentEncodeW = 0; _currentEncodeH = 0;
            _framesSent = 0;
        }
        // The Direct3D device is static; dropping it makes the next sender create a fresh one
        // through GetDevice.
        ResetCachedDevice();
    }

    // MARK: - 共享声音:系统音频内录(WASAPI loopback),与视频共享同生命周期

    WasapiLoopbackCapture _shareAudio;

    void StartShareAudioCapture(ScreenShareConfig cfg)
    {
        if (!cfg.ShareAudio)
        {
            NordeLixLog.D("shareAudio: 本次共享未开启声音(ShareAudio=false)");
            return;
        }
        StopShareAudioCapture();  // 幂等:可能二次 Start
        var capture = new WasapiLoopbackCapture();
        // The callback's sample rate and channel count are ignored, and the PCM goes to the
        // transport as delivered.
        capture.OnAudioFrame += (pcm, sampleRate, channels, _) =>
        {
            // Send errors are caught and logged so they do not propagate out of the audio
            // callback.
            try { cfg.Transport.SendAudio(pcm); }
            catch (Exception e) { NordeLixLog.D($"shareAudio: 回调异常 {e.GetType().Name} {e.Message}"); }
        };
        _shareAudio = capture;
        capture.Start();
    }

    /// <summary>
    /// The field is cleared before disposing, so a second call finds null and returns.
    /// </summary>
    void StopShareAudioCapture()
    {
        var capture = _shareAudio;
        _shareAudio = null;
        if (capture is null) return;
        capture.Dispose();
        NordeLixLog.D("shareAudio: 共享声音采集已停止");
    }

    /// <summary>
    /// Only registers handlers and connects. Capture starts in BeginSender, which is posted to the
    /// UI thread after a successful connect, together with the token taken in Start.
    /// </summary>
    void StartSender(ScreenShareConfig cfg, int token)
    {
        var transport = cfg.Transport;
        transport.OnShareReplaced = (oldSid, newSid) => UiThread.Post(() => Delegate?.DidReplaceShare(this, oldSid, newSid));
        transport.Connect(cfg.RoomId, cfg.Role, cfg.SessionId, cfg.RoomToken, () =>
        {
            UiThread.Post(() => Delegate?.DidConnect(this, cfg.RoomId));
            UiThread.Post(() => BeginSender(cfg, transport, token));
        }, err => UiThread.Post(() => Delegate?.DidError(this, err)));
    }

    void BeginSender(ScreenShareConfig cfg, IScreenShareTransport transport, int token)
    {
        lock (_senderLock)
        {
            if (token != _senderToken)
            {
                NordeLixLog.D("sender: BeginSender 迟到(stop/新会话已发生),放弃启动");
                return;
            }
        }
        // Created before the target is chosen because window and monitor items are built on its
        // capture thread through InvokeOnCaptureThread.
        var capture = new Win32ScreenCapture();
        // Acquire 成功后置 true,catch 据此成对释放。
        bool guardHeld = false;
        try
        {
            GraphicsCaptureItem item;
            int widthIn, heightIn;
            nint windowId = cfg.ShareWindowId;
            nint displayId = cfg.ShareDisplayId;
            // Target order: a picker item first, then an explicit window, then an explicit
            // display, and finally the primary display.
            if (cfg.ShareItem is { } pickerItem)
            {
                item = pickerItem;
                widthIn = pickerItem.Size.Width;
                heightIn = pickerItem.Size.Height;
                // For picker items the size comes from the item; the window id is recorded only so
                // geometry changes can be tracked.
                if (windowId != nint.Zero) _activeShareWindow = windowId;
            }
            else if (windowId != nint.Zero)
            {
                (item, widthIn, heightIn) = capture.InvokeOnCaptureThread(() =>
                {
                    var i = Win32ScreenCapture.CreateItemForWindow(windowId);
                    return (i, i.Size.Width, i.Size.Height);
                });
                _activeShareWindow = windowId;
            }
            else if (displayId != nint.Zero)
            {
                (item, widthIn, heightIn) = capture.InvokeOnCaptureThread(() =>
                {
                    var i = Win32ScreenCapture.CreateItemForMonitor(displayId);
                    return (i, i.Size.Width, i.Size.Height);
                });
            }
            else
            {
                var primary = Win32ScreenCapture.ListShareableDisplays().FirstOrDefault(d => d.IsPrimary);
                // Without a primary display the start ends before anything is allocated. DidError
                // is called directly because this code already runs on the UI thread when posted
                // from StartSender.
                if (primary is null)
                {
                    capture.Dispose();
                    Delegate?.DidError(this, new NordeLixError(-1, "没有可用屏幕"));
                    return;
                }
                (item, widthIn, heightIn) = capture.InvokeOnCaptureThread(() =>
                {
                    var i = Win32ScreenCapture.CreateItemForMonitor(primary.Id);
                    return (i, i.Size.Width, i.Size.Height);
                });
            }
            // Fits the capture size into the configured width and height; FitSize has a worked
            // example.
            var fit = FitSize(widthIn, heightIn, cfg.Width, cfg.Height);
            NordeLixLog.D($"sender: 采集目标={widthIn}x{heightIn} 编码尺寸={fit.w}x{fit.h}");
            lock (_senderLock)
            {
                _running = true;
                // Bumped and captured here so the encode loop started below belongs to this
                // session only.
                _sessionGeneration++;
                var generation = _sessionGeneration;
                int fps = EffectiveMaxFrameRate(cfg);
                // The encoder is set to the maximum frame rate; the adaptive controller only
                // decides which frames get captured and encoded.
                _encoder = new FfmpegCodec.HevcEncoderSession(fit.w, fit.h, fps, Bitrate(fit.w, fit.h, fps));
                _bgraToYuv = new FfmpegCodec.ColorConverter(widthIn, heightIn, AVPixelFormat.AV_PIX_FMT_BGRA, fit.w, fit.h, AVPixelFormat.AV_PIX_FMT_YUV420P);
                // Two slots with DropOldest keep encoding close to the newest capture.
                var encodeChannel = Channel.CreateBounded<CapturedFrame>(
                    new BoundedChannelOptions(2) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false });
                _encodeChannel = encodeChannel;
                _currentSrcW = widthIn; _currentSrcH = heightIn;
                _currentEncodeW = fit.w; _currentEncodeH = fit.h;
                // 自适应帧率控制器:回调回到 UI 线程出遥测——发送端窗口的实测帧率就从这里上屏。
                var fpsCtl = new AdaptiveFrameRate(EffectiveMinFrameRate(cfg), fps);
                fpsCtl.OnReport = snap =>
                {
                    NordeLixLog.D($"sender fps target={snap.TargetFps} achieved={snap.AchievedFps:F1} energy={snap.MotionEnergy:F1} congestion={(snap.CongestionHeld ? "yes" : "no")}");
                    UiThread.Post(() => Delegate?.DidUpdateFrameRate(this, snap.TargetFps, snap.AchievedFps, snap.MotionEnergy, snap.CongestionHeld));
                };
                _adaptiveFps = fpsCtl;
                // 采集门控:由自适应帧率决定是否采集本帧。
                _captureGate = () => fpsCtl.ShouldCapture();
                // Reads the field rather than fpsCtl, so once teardown nulls _captureGate the
                // capture falls back to allowing every frame.
                capture.ShouldCapture = () => _captureGate?.Invoke() ?? true;
                // 采集线程自恢复报告 → UI 面板
                capture.OnCaptureIssue = issue =>
                    UiThread.Post(() => Delegate?.DidUpdateCaptureHealth(this, false, "采集已自动恢复:" + issue));
                // Motion is sampled first, so the rate controller sees every delivered frame. A
                // size change diverts to an encoder rebuild and drops this frame; only frames the
                // controller approves are checked for black content and queued.
                capture.OnFrame = (bgra, w, h, stride) =>
                {
                    if (!_running) return;
                    fpsCtl.Sample(bgra, w, h, stride);
                    // Frames keep being dropped until the UI-thread rebuild updates _currentSrcW
                    // and _currentSrcH. Several requests may be posted meanwhile, and
                    // RequestEncoderResize ignores the repeats.
                    if (w != _currentSrcW || h != _currentSrcH)
                    {
                        RequestEncoderResize(w, h, cfg, transport);
                        return;
                    }
                    if (!fpsCtl.ShouldEncode()) return;   // 采集面内部已省略未到期帧,此处二次保险
                    DetectBlackContent(bgra, w, h, stride, cfg);
                    // TryWrite never waits: DropOldest discards the oldest queued frame, and after
                    // teardown completes the channel the write simply fails.
                    encodeChannel.Writer.TryWrite(new CapturedFrame(bgra, w, h, stride));
                };
                _capture = capture;
                // Geometry polling runs only for window shares, and its changes are handled on the
                // UI thread.
                if (windowId != nint.Zero)
                {
                    var poller = new WindowGeometryPoller(windowId);
                    poller.OnGeometryChanged = frame =>
                        UiThread.Post(() => HandleWindowGeometryChanged(frame, cfg, transport));
                    _geometryPoller = poller;
                }
                _encodeTask = EncodeLoopAsync(generation);
                // 共享声音与采集会话同生命周期。
                StartShareAudioCapture(cfg);
                // 显示器常亮与采集会话同生命周期:启动失败由 catch 释放。
                DisplaySleepGuard.Acquire();
                guardHeld = true;
                // Picker items start without the cached Direct3D device; other targets reuse the
                // static device from GetDevice.
                if (cfg.ShareItem is not null)
                {
                    capture.StartFromPickerItem(item, includeCursor: true);
                }
                else
                {
                    var (device, probe) = GetDevice();
                    capture.Start(item, device, probe, includeCursor: true);
                }
            }
            UiThread.Post(() => Delegate?.DidStart(this));
        }
        catch (Exception ex)
        {
            // 已 Acquire 的显示器常亮要成对释放。
            if (guardHeld) DisplaySleepGuard.Release();
            StopShareAudioCapture();
            // Undoes whatever the locked block got to set. The generation bump makes an already
            // started encode loop exit, and the local capture is disposed even if it was never
            // stored in _capture.
            lock (_senderLock)
            {
                _running = false;
                _sessionGeneration++;
                _geometryPoller?.Dispose(); _geometryPoller = null;
                _capture?.Stop(); _capture = null;
                _encoder?.Dispose(); _encoder = null; _bgraToYuv?.Dispose(); _bgraToYuv = null;
                _encodeChannel?.Writer.TryComplete(); _encodeChannel = null;
            }
            capture.Dispose();
            NordeLixLog.D($"sender: 启动失败 {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            UiThread.Post(() => Delegate?.DidError(this, new NordeLixError(-1, $"启动采集失败: {ex.Message}")));
        }
    }

    /// <summary>
    /// Samples one pixel at the centre of each cell of a 16×9 grid. For 1920×1080 the steps are
    /// 120, giving samples at x=60,180,… and y=60,180,…, 144 in all; black needs ceil(144×0.99)=143
    /// of them, so at most one bright sample is tolerated.
    /// </summary>
    void DetectBlackContent(byte[] bgra, int width, int height, int stride, ScreenShareConfig cfg)
    {
        if (width <= 0 || height <= 0) return;
        // Math.Max keeps the step at least 1 for frames narrower than 16 or shorter than 9 pixels;
        // samples that fall past the edge end the row or the grid early.
        int stepX = Math.Max(1, width / BlackGridW);
        int stepY = Math.Max(1, height / BlackGridH);
        int black = 0, total = 0;
        for (int gy = 0; gy < BlackGridH; gy++)
        {
            int y = gy * stepY + stepY / 2;
            if (y >= height) break;
            long rowOff = (long)y * stride;
            for (int gx = 0; gx < BlackGridW; gx++)
            {
                int x = gx * stepX + stepX / 2;
                if (x >= width) break;
                long p = rowOff + (long)x * 4;
                // Samples beyond the array end are skipped and not counted in total.
                if (p + 2 < bgra.Length)
                {
                    byte b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                    // Integer weights 77, 150 and 29 sum to 256, so the shift by 8 gives a 0–255
                    // weighted average.
                    int luma = (r * 77 + g * 150 + b * 29) >> 8;
                    if (luma < BlackLuma) black++;
                    total++;
                }
            }
        }
        // If no sample fit in the buffer, the black state is left unchanged.
        if (total == 0) return;
        long now = Environment.TickCount64;
        // ≥99% 采样格为黑即判定纯黑。
        bool isBlackNow = black >= (int)Math.Ceiling(total * BlackRatio);
        if (isBlackNow)
        {
            _nonBlackSinceMs = 0;
            if (_blackSinceMs == 0) _blackSinceMs = now;
            // The warning fires once per black run, after 4 s; while the run continues, only a log
            // line is written every 30 s.
            if (!_contentBlack && now - _blackSinceMs >= BlackConfirmMs)
            {
                _contentBlack = true;
                _lastBlackLogMs = now;
                string target = cfg.ShareWindowId != nint.Zero
                    ? "被共享的窗口可能已最小化/被遮挡/已关闭"
                    : "被共享的显示器可能已休眠/息屏/断开,或桌面本身就是纯黑";
                string msg = $"共享画面疑似没有内容({target})。参会者端与录课会看到黑屏 —— 屏幕上的鼠标仍会显示。";
                NordeLixLog.D($"sender: 采集内容持续纯黑 ≥{BlackConfirmMs}ms —— {target}");
                UiThread.Post(() => Delegate?.DidUpdateCaptureHealth(this, false, msg));
            }
            else if (_contentBlack && now - _lastBlackLogMs >= 30_000)
            {
                _lastBlackLogMs = now;
                NordeLixLog.D("sender: 采集内容仍为纯黑(持续)");
            }
        }
        else
        {
            // Any non-black frame resets the black timer, so one bright frame restarts the 4 s
            // count. Clearing the warning needs 2 s of consecutive non-black frames.
            _blackSinceMs = 0;
            if (_nonBlackSinceMs == 0) _nonBlackSinceMs = now;
            if (_contentBlack && now - _nonBlackSinceMs >= BlackClearMs)
            {
                _contentBlack = false;
                NordeLixLog.D("sender: 采集内容恢复正常(不再纯黑)");
                UiThread.Post(() => Delegate?.DidUpdateCaptureHealth(this, true, "共享画面已恢复正常"));
            }
        }
    }

    /// <summary>
    /// Runs until the channel completes or the generation changes. Each frame is converted and
    /// encoded under _senderLock so a concurrent resize cannot dispose the pair mid-call; the
    /// packet is sent after the lock is released.
    /// </summary>
    async Task EncodeLoopAsync(int gen)
    {
        // The channel is read once at entry; a later channel belongs to a new loop, and this one
        // ends through the generation check.
        var encodeChannel = _encodeChannel;
        if (encodeChannel is null) return;
        try
        {
            await foreach (var frame in encodeChannel.Reader.ReadAllAsync())
            {
                // Checked before any work, so a loop from a released session stops without
                // touching the next session's encoder.
                if (!_running || _sessionGeneration != gen) break;
                long now = Environment.TickCount64;
                if (now - _lastEncLogMs >= 5000) { _lastEncLogMs = now; NordeLixLog.D($"sender: enc loop queued={encodeChannel.Reader.Count} sent={_framesSent}"); }
                // 提取引用后出锁,发送在锁外进行
                FfmpegCodec.HevcEncoderSession enc;
                FfmpegCodec.ColorConverter conv;
                IScreenShareTransport transport;
                lock (_senderLock)
                {
                    if (_sessionGeneration != gen) break;
                    enc = _encoder; conv = _bgraToYuv; transport = _config?.Transport;
                }
                // Frames whose size differs from the converter's source size are skipped; they
                // were captured before or during a resize.
                if (enc != null && conv != null && transport != null
                    && frame.Width == conv.SrcWidth && frame.Height == conv.SrcHeight)
                {
                    byte[] packet;
                    // 脱钩守卫:编码器/转换器已被 RequestEncoderResize 换掉时跳过此帧。
                    lock (_senderLock)
                    {
                        if (_sessionGeneration != gen) break;
                        if (!ReferenceEquals(enc, _encoder) || !ReferenceEquals(conv, _bgraToYuv)) continue;
                    }
                    try
                    {
                        // The checks are repeated inside the lock that performs the conversion
                        // because RequestEncoderResize can swap the pair between the two lock
                        // sections.
                        lock (_senderLock)
                        {
                            if (_sessionGeneration != gen) break;
                            if (!ReferenceEquals(enc, _encoder) || !ReferenceEquals(conv, _bgraToYuv)) continue;
                            var yuv = conv.ConvertFromPacked(frame.Bgra, frame.Stride);
                            // A null packet means no output for this frame, and nothing is sent.
                            packet = enc.Encode(yuv, out _);
                        }
                    }
                    catch (Exception ex)
                    {
                        NordeLixLog.D($"sender: 编码失败 {ex.Message}");
                        // An exception drops only this frame; the loop continues with the next
                        // one.
                        continue;
                    }
                    if (packet != null)
                    {
                        _framesSent++;
                        if (_framesSent == 1 || _framesSent % 30 == 0) NordeLixLog.D($"sender: 已发送帧数 {_framesSent} size={packet.Length}");
                        // Sent outside _senderLock so a slow transport does not hold up a rebuild
                        // or teardown waiting for the lock.
                        transport.SendFrame(packet);
                        // 背压只报告,由自适应帧率在下一次 Sample 时决策。
                        if (transport is WsScreenShareTransport ws)
                            _adaptiveFps?.NoteTransportBacklog(ws.SendQueueBytes);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"sender: encodeLoop 异常 {ex.GetType().Name} {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Only forwards the tracked window rectangle to the delegate. The encoder follows size changes
    /// through the captured frames, not through this method.
    /// </summary>
    void HandleWindowGeometryChanged(Win32.RECT? frame, ScreenShareConfig cfg, IScreenShareTransport transport)
    {
        if (!_running) return;
        lock (_senderLock)
        {
            if (_config is null || _activeShareWindow == nint.Zero) return;

            if (!frame.HasValue)
            {
                UiThread.Post(() => Delegate?.DidTrackWindowFrame(this, null));
                return;
            }

            // 小窗口/最小化过滤:宽高 < 16 或位于 -30000 以外视为异常几何
            var f = frame.Value;
            if (f.Width < 16 || f.Height < 16 || f.Left <= -30000 || f.Top <= -30000)
            {
                NordeLixLog.D($"sender: 忽略异常窗口几何 {f.ToInt32Rect()}");
                return;
            }
            UiThread.Post(() => Delegate?.DidTrackWindowFrame(this, frame.Value.ToInt32Rect()));
        }
    }

    /// <summary>
    /// Posted to the UI thread so the rebuild happens outside the capture callback. The size is
    /// compared again under the lock, so when several frames request the same new size, only the
    /// first triggers a rebuild.
    /// </summary>
    void RequestEncoderResize(int srcW, int srcH, ScreenShareConfig cfg, IScreenShareTransport transport)
    {
        UiThread.Post(() =>
        {
            lock (_senderLock)
            {
                if (!_running || _config == null) return;
                if (srcW == _currentSrcW && srcH == _currentSrcH) return;
                var newSize = FitSize(srcW, srcH, cfg.Width, cfg.Height);
                NordeLixLog.D($"sender: 采集帧尺寸变化 {_currentSrcW}x{_currentSrcH} → {srcW}x{srcH} " +
                              $"(编码器重配 {newSize.w}x{newSize.h})");
                RebuildEncoderLocked(srcW, srcH, newSize, cfg, transport);
            }
        });
    }

    /// <summary>
    /// Must be called with _senderLock held. The new encoder and converter are built before
    /// anything is swapped, so if construction throws, the old pair stays in place and the error is
    /// only logged.
    /// </summary>
    void RebuildEncoderLocked(int srcW, int srcH, (int w, int h) newSize, ScreenShareConfig cfg, IScreenShareTransport transport)
    {
        try
        {
            int fps = EffectiveMaxFrameRate(cfg);
            // 尺寸变化重建编码器:自适应帧率状态一并清零
            _adaptiveFps?.Reset();
            var newEnc = new FfmpegCodec.HevcEncoderSession(newSize.w, newSize.h, fps, Bitrate(newSize.w, newSize.h, fps));
            var newConv = new FfmpegCodec.ColorConverter(srcW, srcH, AVPixelFormat.AV_PIX_FMT_BGRA, newSize.w, newSize.h, AVPixelFormat.AV_PIX_FMT_YUV420P);
            var old = _encoder;
            var oldConv = _bgraToYuv;
            _encoder = newEnc;
            _bgraToYuv = newConv;
            _currentSrcW = srcW;
            _currentSrcH = srcH;
            _currentEncodeW = newSize.w;
            _currentEncodeH = newSize.h;
            // 旧编码器/转换器发到后台线程释放,避免阻塞
            _ = Task.Run(() => { old?.Dispose(); oldConv?.Dispose(); });
            // The new encode size is announced over the transport and to the local delegate.
            transport.SendSize(newSize.w, newSize.h);
            UiThread.Post(() => Delegate?.DidResize(this, newSize.w, newSize.h));
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"sender: 编码器重配失败 {ex.Message}");
        }
    }

    /// <summary>
    /// Order matters: the library self-check, the decode queue and its loop, and the transport
    /// handlers are all in place before connecting, so no early packet or share-start is missed.
    /// The watchdog is armed last.
    /// </summary>
    void StartReceiver(ScreenShareConfig cfg)
    {
        var transport = cfg.Transport;
        _running = true;
        // A non-null result describes a native FFmpeg library problem. Receiving proceeds anyway,
        // and the warning stays until a frame decodes.
        _receiveProblem = FfmpegCodec.DescribeNativeLibraryProblem();
        if (_receiveProblem != null)
        {
            NordeLixLog.D($"receiver: 解码组件自检失败 —— {_receiveProblem}");
            var problem = _receiveProblem;
            UiThread.Post(() => Delegate?.DidUpdateReceiveHealth(this, false, problem));
        }
        var decodeChannel = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(DecodeQueueCapacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });
        _decodeChannel = decodeChannel;
        _decodeTask = DecodeLoopAsync();
        _receivePacer.Reset();
        // Counts the arrival and feeds the pacer. If the queue is already full, it counts a drop,
        // because the DropOldest write that follows discards the oldest packet.
        transport.OnFrame = data =>
        {
            Interlocked.Increment(ref _framesFromTransport);
            _receivePacer.OnArrival(ReceiveFramePacer.NowMs());
            if (decodeChannel.Reader.Count >= DecodeQueueCapacity)
                Interlocked.Increment(ref _framesDroppedInChannel);
            decodeChannel.Writer.TryWrite(data);
        };
        // Audio goes to the delegate without posting to the UI thread and is labelled 48000 Hz
        // mono.
        transport.OnAudio = pcm => Delegate?.DidReceiveShareAudio(this, pcm, 48000, 1);
        transport.OnResize = (w, h) => UiThread.Post(() => Delegate?.DidResize(this, w, h));
        // 对端开始/结束共享由服务器的 share-start/share-end 广播驱动;两端都要刷新画面恢复状态。
        transport.OnShareStarted = sid =>
        {
            // A new remote share always starts in the needs-redraw state, so the watchdog can
            // fetch a GOP if no decodable keyframe follows.
            _peerSharing = true;
            MarkNeedsRedraw("对端开始共享");
            UiThread.Post(() => Delegate?.DidStartRemoteShare(this, sid));
        };
        transport.OnShareEnded = sid =>
        {
            _peerSharing = false;
            _needRedraw = false;  // 对端没在共享,就谈不上"没法恢复"
            UiThread.Post(() =>
            {
                _receiveView?.Clear();  // 对端结束共享后清空画面,不再停在上一帧
                Delegate?.DidEndRemoteShare(this, sid);
            });
        };
        transport.Connect(cfg.RoomId, cfg.Role, cfg.SessionId, cfg.RoomToken, () =>
            UiThread.Post(() => Delegate?.DidConnect(this, cfg.RoomId)),
            err => UiThread.Post(() => Delegate?.DidError(this, err)));
        MarkNeedsRedraw("开始接收");
        ArmResyncWatchdog();
    }

    /// <summary>
    /// On each pass the pacer gives the time until the next frame is due. Waits are capped and then
    /// re-evaluated, an empty queue is polled, and the loop ends once _running turns false.
    /// </summary>
    async Task DecodeLoopAsync()
    {
        var decodeChannel = _decodeChannel;
        if (decodeChannel is null) return;
        while (_running && ReferenceEquals(_decodeChannel, decodeChannel))
        {
            // 按到达节奏均匀释放下一帧
            double waitMs = _receivePacer.DelayToNextMs(ReceiveFramePacer.NowMs());
            if (waitMs > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(waitMs, PacerMaxSleepMs)))
                    .ConfigureAwait(false);
                continue;
            }
            if (!decodeChannel.Reader.TryRead(out var data))
            {
                await Task.Delay(PacerIdlePollMs).ConfigureAwait(false);
                continue;
            }
            // Reports the release time and the remaining queue depth to the pacer.
            _receivePacer.MarkScheduled(ReceiveFramePacer.NowMs(), decodeChannel.Reader.Count);
            var loopSw = Stopwatch.StartNew();
            // Exceptions from decoding or conversion are reported and the loop keeps running, so
            // one bad packet does not end receiving.
            try { OnReceivedFrame(data); }
            catch (Exception ex) { ReportDecodeFailure(ex); }
            _loopMsTotal += (long)loopSw.Elapsed.TotalMilliseconds;
            LogReceiveDiag();
        }
    }

    // 收流侧诊断:判明"卡顿"是传输问题(到达率掉)还是处理排队(消费跟不上)
    void LogReceiveDiag()
    {
        // Logs at most every 5 s. The first call only records a baseline, so its rates read 0;
        // later rates are deltas over the interval, while the averages are cumulative. "Consumed"
        // counts every packet handed to OnReceivedFrame, skipped ones included.
        long now = Environment.TickCount64;
        if (_lastDiagMs != 0 && now - _lastDiagMs < 5000) return;
        long arrived = Interlocked.Read(ref _framesFromTransport), executed = _framesReceived;
        double sec = _lastDiagMs == 0 ? 0 : (now - _lastDiagMs) / 1000.0;
        double arrFps = sec > 0 ? (arrived - _diagArrivalsAtLastLog) / sec : 0;
        double exeFps = sec > 0 ? (executed - _diagFramesAtLastLog) / sec : 0;
        double avgDecode = executed > 0 ? (double)_decodeMsTotal / executed : 0;
        double avgConvert = executed > 0 ? (double)_convertMsTotal / executed : 0;
        double avgLoop = executed > 0 ? (double)_loopMsTotal / executed : 0;
        NordeLixLog.D($"receiver: 收流诊断 到达={arrived}({arrFps:F1}fps) 消费={executed}({exeFps:F1}fps) 队列={_decodeChannel?.Reader.Count ?? -1} 节奏={_receivePacer.EstimatedIntervalMs:F0}ms 解码均={avgDecode:F1}ms 转换均={avgConvert:F1}ms 处理均={avgLoop:F1}ms UI忙跳过={_uiBusySkips} 丢弃={Interlocked.Read(ref _framesDroppedInChannel)} 毒化跳过={_poisonSkipped} 解码空转={_decodeNullFrames} 停滞={_stallMarks}");
        _lastDiagMs = now; _diagArrivalsAtLastLog = arrived; _diagFramesAtLastLog = executed;
    }

    // 验证用:落盘解码帧(首帧与每 30 帧一张;环境变量 NORDELIX_FRAME_DUMP)
    static readonly string FrameDumpDir = Environment.GetEnvironmentVariable("NORDELIX_FRAME_DUMP");
    int _dumpedFrames;

    /// <summary>
    /// The counter advances only while dumping is enabled. Files are named by a six-digit counter
    /// and the frame size, so dump 30 of a 1280×720 stream becomes frame_000030_1280x720.png.
    /// </summary>
    static void MaybeDumpFrame(byte[] bgra, int w, int h, int stride, ref int counter)
    {
        var dir = FrameDumpDir;
        if (string.IsNullOrEmpty(dir)) return;
        int n = ++counter;
        if (n != 1 && n % 30 != 0) return;
        try
        {
            Directory.CreateDirectory(dir);
            var bmp = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, bgra, stride);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(dir, $"frame_{n:D6}_{w}x{h}.png"));
            enc.Save(fs);
        }
        catch (Exception ex) { NordeLixLog.D($"receiver: 帧转储失败 {ex.Message}"); }
    }

    /// <summary>
    /// Counts failures; the first is logged with its full exception and later ones as a short line
    /// at most every 30 s. The health warning is raised once and stays until OnReceivedFrame
    /// decodes a frame, which also resets the counter.
    /// </summary>
    void ReportDecodeFailure(Exception ex)
    {
        _decodeFailures++;
        long now = Environment.TickCount64;
        // 节流日志:首次与之后每 30s 一次
        if (_lastDecodeErrorLogMs == 0 || now - _lastDecodeErrorLogMs >= 30_000)
        {
            bool first = _lastDecodeErrorLogMs == 0;
            _lastDecodeErrorLogMs = now;
            NordeLixLog.D(first
                ? $"receiver: 解码异常(累计 {_decodeFailures} 次,首次打完整堆栈)\n{ex}"
                : $"receiver: 解码异常仍在持续(累计 {_decodeFailures} 次){ex.Message}");
        }
        if (_receiveProblem == null)
        {
            // A native library problem takes precedence over the exception text in the message.
            var problem = FfmpegCodec.DescribeNativeLibraryProblem()
                       ?? $"共享画面解码失败({ex.Message})";
            _receiveProblem = problem;
            UiThread.Post(() => Delegate?.DidUpdateReceiveHealth(this, false, problem));
        }
    }

    /// <summary>
    /// Runs under _senderLock for each released packet. It settles the codec, rebuilds the decoder
    /// when needed, and skips packets that cannot decode cleanly. After decoding, if the view can
    /// take a frame and the preview interval has passed, it converts into a buffer rented from the
    /// view and posts it for display.
    /// </summary>
    void OnReceivedFrame(byte[] data)
    {
        _framesReceived++;
        if (_framesReceived == 1 || _framesReceived % 30 == 0)
            NordeLixLog.D($"receiver: 已收到帧数 {_framesReceived} size={data.Length}");
        lock (_senderLock)
        {
            // 码流制式(HEVC 还是 H.264)由 NAL 头判定,与发送端的编码模式解耦。
            // 无法判定时跳帧等带参数集的关键帧。
            if (_currentCodec == null)
            {
                var sniffed = ShareCodecSniffer.Sniff(data);
                if (sniffed == null)
                {
                    _framesSkippedNoDecoder++;
                    long sniffLogNow = Environment.TickCount64;
                    if (sniffLogNow - _lastSkipLogMs >= 5000)
                    {
                        _lastSkipLogMs = sniffLogNow;
                        NordeLixLog.D($"receiver: 码流制式未定(等带参数集的关键帧),跳过该帧(累计 {_framesSkippedNoDecoder} 帧)");
                    }
                    return;
                }
                _currentCodec = sniffed;
                NordeLixLog.D($"receiver: 码流制式 = {(_currentCodec == ShareCodec.Hevc ? "H.265" : "H.264")}");
            }
            // Only packets carrying both SPS and PPS can create or rebuild a decoder.
            bool haveParams = ParseParameterSets(data, _currentCodec.Value,
                out _, out var sps, out var pps);
            // 按当前制式解析不出参数集时再嗅探一次:制式变了就清掉缓存的参数集并重解析本帧。
            if (!haveParams)
            {
                var sniffed = ShareCodecSniffer.Sniff(data);
                if (sniffed != null && sniffed != _currentCodec)
                {
                    _currentCodec = sniffed;
                    _currentSps = null;
                    _currentPps = null;
                    NordeLixLog.D($"receiver: 码流制式切换 → {(_currentCodec == ShareCodec.Hevc ? "H.265" : "H.264")}");
                    haveParams = ParseParameterSets(data, _currentCodec.Value,
                        out _, out sps, out pps);
                }
            }
            if (haveParams && sps != null && pps != null)
            {
                var codec = _currentCodec;
                // A parameter-set packet rebuilds the decoder when there is none, after a stall or
                // poisoning, or when the SPS or PPS bytes differ. A keyframe with unchanged
                // parameter sets goes to the existing healthy decoder.
                if (_decoder == null
                    || _decodeStalled || _gopPoisoned
                    || _currentSps == null || _currentPps == null
                    || !sps.AsSpan().SequenceEqual(_currentSps)
                    || !pps.AsSpan().SequenceEqual(_currentPps))
                {
                    _decoder?.Dispose(); _decoder = null; _yuvToBgra?.Dispose(); _yuvToBgra = null;
                    _decoder = codec == ShareCodec.Hevc
                        ? new FfmpegCodec.HevcDecoderSession()
                        : new FfmpegCodec.AvcDecoderSession();
                    _currentCodec = codec;
                    _currentSps = sps; _currentPps = pps;
                    _decodedW = 0; _decodedH = 0;
                    _decodeStalled = false; _gopPoisoned = false;
                    // Marking here keeps the watchdog waiting until the new decoder actually
                    // produces a frame.
                    MarkNeedsRedraw("重建解码器");
                }
            }
            else if (_decoder == null)
            {
                // Without parameter sets and without a decoder there is nothing to decode with;
                // the skip count is logged at most every 5 s.
                _framesSkippedNoDecoder++;
                long logNow = Environment.TickCount64;
                if (logNow - _lastSkipLogMs >= 5000)
                {
                    _lastSkipLogMs = logNow;
                    NordeLixLog.D($"receiver: 无解码器,跳过该帧(累计 {_framesSkippedNoDecoder} 帧)" +
                                  (_receiveProblem == null ? "" : $";当前问题:{_receiveProblem}"));
                }
                return;
            }
            // 接收队列有新丢弃 ⇒ 毒化本 GOP(直到下一个关键帧):不再拿缺参考帧的预测帧去解码。
            // _gopPoisoned 只在丢帧边沿上立起。
            long drops = Interlocked.Read(ref _framesDroppedInChannel);
            // Only a rise in the drop counter since the last check poisons the GOP; drops already
            // handled do not.
            if (drops > _dropsHandled)
            {
                _dropsHandled = drops;
                if (!_gopPoisoned) NordeLixLog.D($"receiver: 解码队列丢帧(累计 {drops})⇒ 毒化本 GOP,等关键帧");
                _gopPoisoned = true;
                MarkNeedsRedraw("丢帧毒化,等关键帧");
            }
            // While poisoned, only parameter-set packets pass. Such a packet has already rebuilt
            // the decoder above, which clears the flag, unless a new drop set it again just now;
            // it is decoded either way.
            if (_gopPoisoned && !(haveParams && sps != null && pps != null))
            {
                _poisonSkipped++;
                return;
            }
            var dec = _decoder;
            if (dec == null) return;
            var decSw = Stopwatch.StartNew();
            // The name says nv12, but the buffer may hold planar YUV; pixFmt tells which, and the
            // conversion below branches on it.
            var nv12 = dec.Decode(data, out int w, out int h, out var pixFmt);
            _decodeMsTotal += (long)decSw.Elapsed.TotalMilliseconds;
            if (nv12 == null)
            {
                _decodeNullFrames++;
                // 解码停滞守卫:停滞 ⇒ 下一帧须重建 decoder;
                // 首帧也无法解码时不置 stalled(会造成每帧重建死循环)。
                if (_decodedFrames > 0) { _decodeStalled = true; _stallMarks++; }
                MarkNeedsRedraw("解码停滞,等关键帧");
                return;
            }
            // A decoded frame clears the stall flag, the redraw need and any receive warning.
            _decodeStalled = false;
            _decodedFrames++;
            ClearNeedsRedraw();
            if (_decodedFrames == 1 || _decodedFrames % 30 == 0)
                NordeLixLog.D($"receiver: 已渲染帧数 {_decodedFrames}");
            // 自愈:解码恢复出帧即清除解码问题横幅
            if (_receiveProblem != null)
            {
                _receiveProblem = null;
                _decodeFailures = 0;
                UiThread.Post(() => Delegate?.DidUpdateReceiveHealth(this, true, "共享画面已恢复"));
            }
            // Resize is reported only when the decoded size changes, not on every frame.
            if (w != _decodedW || h != _decodedH)
            {
                _decodedW = w;
                _decodedH = h;
                UiThread.Post(() => Delegate?.DidResize(this, w, h));
            }
            if (DebugSkipRender)
            {
                if (_decodedFrames == 1 || _decodedFrames % 60 == 0)
                    NordeLixLog.D($"receiver: [DebugSkipRender] 已解码 {_decodedFrames} 帧,跳过转换与渲染");
                return;
            }
            // 接收端预览节奏:按帧率上限节流投递到 UI,避免拖慢消息泵。
            var ownerView = _receiveView;
            // Decoding has already happened, so reference frames stay intact; only the conversion
            // and display are skipped.
            if (ownerView == null || !ownerView.CanAcceptFrame)
            {
                // UI 忙(上一帧待渲染)→ 跳过预览转换;解码链路照常工作。
                _uiBusySkips++;
                return;
            }
            // The interval is 1000/fps in integer ms. With no MaxFrameRate configured, fps is 30,
            // so frames less than 33 ms after the previous preview are not converted.
            int fps = _config != null && _config.MaxFrameRate > 0 ? _config.MaxFrameRate : 30;
            long nowMs = Environment.TickCount64;
            if (nowMs - _lastPreviewAtMs < 1000 / fps)
            {
                _uiBusySkips++;
                return;
            }
            _lastPreviewAtMs = nowMs;
            var yuvToBgra = _yuvToBgra;
            // Rebuilt when missing or when the decoder's output pixel format changes. A decoder
            // rebuild disposes it too, so a new SPS also leads to a fresh converter here.
            if (yuvToBgra == null || _yuvToBgraFmt != pixFmt)
            {
                yuvToBgra?.Dispose();
                yuvToBgra = new FfmpegCodec.ColorConverter(w, h, pixFmt, w, h, AVPixelFormat.AV_PIX_FMT_BGRA);
                _yuvToBgra = yuvToBgra; _yuvToBgraFmt = pixFmt;
            }
            // 借用视图缓冲区直接转换
            var bgraBuf = ownerView.RentFrameBuffer(w * h * 4);
            var cvSw = Stopwatch.StartNew();
            // NV12 has one luma plane and interleaved chroma; otherwise planar YUV420 is assumed,
            // with luma stride w and both chroma strides w/2.
            if (pixFmt == AVPixelFormat.AV_PIX_FMT_NV12) yuvToBgra.ConvertNv12Into(nv12, w, w, bgraBuf);
            else yuvToBgra.ConvertFromPlanarInto(nv12, w, w / 2, w / 2, bgraBuf);
            _convertMsTotal += (long)cvSw.Elapsed.TotalMilliseconds;
            MaybeDumpFrame(bgraBuf, w, h, w * 4, ref _dumpedFrames);
            // 直接投递到 UI 线程,由 ScreenShareView 渲染。
            var view = _receiveView;
            if (view != null) UiThread.Post(() => view.PushBgraFrame(bgraBuf, w, h, w * 4));
        }
    }

    /// <summary>
    /// Frames go to the view created most recently.
    /// </summary>
    public FrameworkElement CreateReceiveView()
    {
        var view = new ScreenShareView();
        _receiveView = view;
        return view;
    }

    /// Windows 端不提供本地预览;发送端纯黑由 DetectBlackContent → DidUpdateCaptureHealth 上报。
    public void SetLocalPreview(FrameworkElement view) { }

    /// 从 Annex B 码流里抠 VPS(仅 H.265)/SPS/PPS。
    internal static bool ParseParameterSets(byte[] annexB, ShareCodec codec,
        out byte[] vps, out byte[] sps, out byte[] pps)
    {
        // Splits on 3- or 4-byte start codes, and each NAL runs to the next start code or the
        // buffer end. NALs shorter than 2 bytes are ignored, a later NAL of the same type replaces
        // an earlier one, and the result is true once SPS and PPS are both found; VPS is not
        // required.
        vps = null; sps = null; pps = null;
        int i = 0;
        while (i < annexB.Length)
        {
            // 三/四字节起始码探测
            int rem = annexB.Length - i;
            int scLen = 0;
            if (rem >= 4 && annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 0 && annexB[i + 3] == 1) scLen = 4;
            else if (rem >= 3 && annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1) scLen = 3;
            if (scLen == 0) { i++; continue; }
            // NAL 内容起点
            int nalStart = i + scLen;
            // 从 NAL 起点向后扫,找下一个起始码(3 或 4 字节都算)
            int j = nalStart;
            // The search stops 3 bytes before the end so annexB[k+3] stays in range; those last
            // bytes then remain part of this NAL.
            for (int k = nalStart; k + 3 < annexB.Length; k++)
            {
                if (annexB[k] == 0 && annexB[k + 1] == 0 &&
                    (annexB[k + 2] == 1 || (annexB[k + 2] == 0 && annexB[k + 3] == 1)))
                { j = k; break; }
            }
            if (j == nalStart) j = annexB.Length;
            var len = j - nalStart;
            if (len >= 2)
            {
                var nal = new byte[len];
                Array.Copy(annexB, nalStart, nal, 0, len);
                if (codec == ShareCodec.Hevc)
                {
                    // Bits 1–6 of the first header byte; for example, header byte 0x40 gives type
                    // 32.
                    int nalType = (annexB[nalStart] >> 1) & 0x3F;
                    switch (nalType)
                    {
                        case 32: vps = nal; break;   // VPS_NUT
                        case 33: sps = nal; break;   // SPS_NUT
                        case 34: pps = nal; break;   // PPS_NUT
                    }
                }
                else
                {
                    // The low 5 bits; header 0x67 gives 7 and 0x68 gives 8.
                    switch (annexB[nalStart] & 0x1F)
                    {
                        case 7: sps = nal; break;    // AVC SPS
                        case 8: pps = nal; break;    // AVC PPS
                    }
                }
            }
            i = j;
        }
        return sps != null && pps != null;
    }

    /// 码流制式(解码器族):由 NAL 头判定。
    internal enum ShareCodec { Hevc, H264 }

    /// 按 NAL 头判定码流制式:AVC SPS(7)+PPS(8)同在 ⇒ H.264;
    /// 否则 HEVC IRAP(19..21)或 VPS+SPS+PPS(32..34)齐全 ⇒ H.265;
    /// 线索都不足时返回 null —— 制式保持不变,由调用方决定。
    internal static class ShareCodecSniffer
    {
        /// <summary>
        /// Reads only the first header byte after each start code and interprets it under both
        /// codecs. AVC wins when SPS and PPS are both found; otherwise HEVC needs an IRAP type or a
        /// full VPS, SPS and PPS set.
        /// </summary>
        public static ShareCodec? Sniff(byte[] annexB)
        {
            bool hasVps = false, hasHevcSps = false, hasHevcPps = false, hasIrap = false;
            bool hasAvcSps = false, hasAvcPps = false;
            int i = 0;
            while (i + 3 < annexB.Length)
            {
                int nalStart;
                if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1) nalStart = i + 3;
                else if (i + 4 < annexB.Length && annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 0 && annexB[i + 3] == 1) nalStart = i + 4;
                else { i++; continue; }
                byte h = annexB[nalStart];
                int hevcType = (h >> 1) & 0x3F;
                if (hevcType == 32) hasVps = true;
                else if (hevcType == 33) hasHevcSps = true;
                else if (hevcType == 34) hasHevcPps = true;
                else if (hevcType >= 19 && hevcType <= 21) hasIrap = true;
                int avcType = h & 0x1F;
                if (avcType == 7) hasAvcSps = true;
                else if (avcType == 8) hasAvcPps = true;
                i = nalStart + 1;
            }
            if (hasAvcSps && hasAvcPps) return ShareCodec.H264;
            if (hasIrap || (hasVps && hasHevcSps && hasHevcPps)) return ShareCodec.Hevc;
            return null;
        }
    }

    /// <summary>
    /// Scales into maxW×maxH keeping the aspect ratio, upscaling too, and rounds each side down to
    /// an even number of at least 2 for YUV420P. Example: 3000×2000 into 1920×1080 gives scale 0.54
    /// and 1620×1080; 801×600 gives scale 1.8, then 1441.8 → 1441 → 1440, and 1080. Non-positive
    /// sources fall back to the maximum.
    /// </summary>
    static (int w, int h) FitSize(int srcW, int srcH, int maxW, int maxH)
    {
        if (srcW <= 0 || srcH <= 0) return (maxW, maxH);
        double scale = Math.Min((double)maxW / srcW, (double)maxH / srcH);
        int w = Math.Max(2, ((int)(srcW * scale)) & ~1);
        int h = Math.Max(2, ((int)(srcH * scale)) & ~1);
        return (w, h);
    }

    /// <summary>
    /// Computed in long; 1920×1080 at 25 fps gives 1920×1080×25/6 = 8,640,000.
    /// </summary>
    static long Bitrate(int w, int h, int fps) => (long)w * h * fps / 6L;

    /// 采集帧率区间:MinFrameRate 未下发时用 5;MaxFrameRate 未下发时用 25,且不低于最小值。
    static int EffectiveMinFrameRate(ScreenShareConfig cfg)
        => Math.Max(1, cfg.MinFrameRate > 0 ? cfg.MinFrameRate : 5);

    /// <summary>
    /// Example: MinFrameRate and MaxFrameRate both 0 give 5 and 25. MinFrameRate 30 with
    /// MaxFrameRate unset gives 30 for both, since the maximum never drops below the minimum.
    /// </summary>
    static int EffectiveMaxFrameRate(ScreenShareConfig cfg)
    {
        int min = EffectiveMinFrameRate(cfg);
        int max = cfg.MaxFrameRate > 0 ? cfg.MaxFrameRate : 25;
        return Math.Max(min, max);
    }

    /// <summary>
    /// Creates the Direct3D device on first use and keeps it in static fields shared by all
    /// instances until ResetCachedDevice drops it.
    /// </summary>
    static (IDirect3DDevice, object) GetDevice()
    {
        if (_device == null)
        {
            var (device, probe) = Win32ScreenCapture.CreateDevice();
            _device = device;
            _deviceProbe = probe;
        }
        return (_device, _deviceProbe);
    }

    static IDirect3DDevice _device;
    static object _deviceProbe;

    static void ResetCachedDevice()
    {
        _device = null;
        _deviceProbe = null;
    }

    /// <summary>
    /// One captured BGRA frame with its row stride in bytes, as delivered by the capture callback.
    /// </summary>
    readonly record struct CapturedFrame(byte[] Bgra, int Width, int Height, int Stride);

    /// <summary>共享期间阻止显示器/系统因无操作而息屏休眠,以免采集中断。
    /// Acquire/Release 按计数配对,最后一路释放时恢复默认电源策略;多余的释放把计数钳回 0。</summary>
    public static class DisplaySleepGuard
    {
        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint SetThreadExecutionState(uint esFlags);

        static int _holds;              // 计数:一次 Acquire 对应一次 Release
        static int _ownerThreadId;      // 设置标记的线程(0=未持有)

        public static void Acquire()
        {
            // Only the first holder sets the flags and records its thread; later holders just add
            // to the count.
            if (Interlocked.Increment(ref _holds) != 1) return;
            Volatile.Write(ref _ownerThreadId, Environment.CurrentManagedThreadId);
            Apply(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED,
                "已阻止显示器休眠(共享期间常亮)");
        }

        public static void Release()
        {
            int remaining = Interlocked.Decrement(ref _holds);
            if (remaining > 0) return;
            // A Release without a matching Acquire pushes the count below zero. It is reset to 0,
            // and the default power state is still reapplied.
            if (remaining < 0) Interlocked.Exchange(ref _holds, 0);

            // 执行状态按线程生效:在设置标记的线程(或 UI 线程)上恢复。
            int ownerThread = Volatile.Read(ref _ownerThreadId);
            if (ownerThread == 0 || ownerThread == Environment.CurrentManagedThreadId || UiThread.IsUi)
            {
                Apply(ES_CONTINUOUS, "已恢复显示器电源策略");
            }
            else
            {
                UiThread.Post(() => Apply(ES_CONTINUOUS, "已恢复显示器电源策略"));
            }
        }

        /// <summary>
        /// Errors are logged and swallowed so power handling does not abort starting or stopping a
        /// share.
        /// </summary>
        static void Apply(uint flags, string log)
        {
            try
            {
                SetThreadExecutionState(flags);
                NordeLixLog.D("sender: " + log);
            }
            catch (Exception ex)
            {
                NordeLixLog.D($"sender: 电源策略设置失败({log}) {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
