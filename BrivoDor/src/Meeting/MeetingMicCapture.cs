/*
 * Captures microphone PCM for a meeting through a MediaCapture backend or a WinMM backend and
 * hands each frame, through OnPcm, to the callback given to Start while counting frames. Start
 * tries MediaCapture first and WinMM second. SwitchDevice and RestartPrimary tear down the current
 * backend and run the same sequence again. SwitchToFallback goes straight to WinMM. _gate guards
 * the backend fields, the preferred device and the disposed flag. Every start path picks its
 * device through EffectiveRecordingDevice. After Dispose, every start, switch or restart path
 * fails.
 */
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议端麦克风采集,以 PCM 帧交给回调。
/// 优先用 MediaCapture 采集;MediaCapture 启动失败(无可用录音设备/缺系统组件)回落 WinMM。
/// </summary>
internal sealed class MeetingMicCapture : IDisposable
{
    /// <summary>设置页指定的麦克风端点 Id;为空时使用系统默认录音设备。WinMM 按 Id 查
    /// waveIn 实例号,见 WindowsAudioDevices.ResolveWaveInDeviceId。</summary>
    private string? _preferredDeviceId;

    /// <summary>
    /// Display name paired with the preferred Id; EffectiveRecordingDevice uses it for the loopback
    /// check, and WinMM uses it when resolving the waveIn number.
    /// </summary>
    private string? _preferredDeviceName;

    /// <summary>
    /// Active backends; both null means nothing is capturing.
    /// </summary>
    private MediaCaptureMic? _media;
    private WaveInMic? _wave;
    /// <summary>
    /// Written by Start before its already-running check, so a second Start call replaces the
    /// callback without reopening the device; OnPcm reads it on every frame.
    /// </summary>
    private Action<byte[]>? _sink;
    private readonly object _gate = new();
    private bool _disposed;
    /// <summary>
    /// Never reset, so the count runs on across device switches, fallbacks and restarts.
    /// </summary>
    private long _frames;

    /// <summary>当前是否回落了 WinMM(用于诊断上报)。</summary>
    public bool UsingFallback
    {
        get { lock (_gate) return _wave != null; }
    }

    public bool Running
    {
        get { lock (_gate) return !_disposed && (_media != null || _wave != null); }
    }

    public long FramesDelivered => Interlocked.Read(ref _frames);

    /// <summary>
    /// 采集端实际格式描述,用于诊断。
    /// </summary>
    public string FormatDescription
    {
        get
        {
            // WinMM reports a fixed format string; a stopped or disposed capture reports an empty
            // string.
            lock (_gate) return _media?.FormatDescription ?? (_wave != null ? "WinMM 16kHz/1ch/16bit" : "");
        }
    }

    /// <summary>
    /// Read again on every call; only the exact ordinal value "1" counts. Start, SwitchDevice and
    /// RestartPrimary honour it, but SwitchToFallback does not read it.
    /// </summary>
    private static bool ForceWinMm =>
        string.Equals(Environment.GetEnvironmentVariable("NORDELIX_FORCE_WINMM_MIC"), "1", StringComparison.Ordinal);

    /// <summary>
    /// 设置页选中的输入设备(端点 Id 与显示名)。空白值按未指定处理,
    /// 因此两个参数都可空。
    /// </summary>
    public void SetPreferredDevice(string? deviceId, string? deviceName)
    {
        lock (_gate)
        {
            // Blank values become null so EffectiveRecordingDevice falls back to the system
            // default; the new choice only applies to the next backend that is started, not to one
            // already running.
            _preferredDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
            _preferredDeviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName;
        }
    }

    public bool Start(Action<byte[]> onFrame, out string message)
    {
        message = "";
        _sink = onFrame;
        lock (_gate)
        {
            // The lock is released after this check; StartMedia and StartWave each take it again
            // and check the disposed flag once more.
            if (!_disposed && (_media != null || _wave != null)) return true; // 幂等:已起,不重开设备
        }
        if (ForceWinMm)
        {
            if (StartWave(out var wErr))
            {
                message = "NORDELIX_FORCE_WINMM_MIC=1,强制 WinMM 采集";
                return true;
            }
            message = "NORDELIX_FORCE_WINMM_MIC=1 但 WinMM 启动失败:" + wErr;
            return false;
        }
        if (StartMedia(out var err))
            return true;
        // Falling back still counts as success; the MediaCapture error is carried in the message.
        if (StartWave(out var waveErr))
        {
            message = "MediaCapture 采集不可用,已回落 WinMM:" + err;
            return true;
        }
        message = $"MediaCapture:{err};WinMM:{waveErr}";
        return false;
    }

    /// <summary>
    /// 按设置页的声音来源选择,重新绑定麦克风采集。
    /// 切换瞬间会短暂丢几帧录音。
    /// </summary>
    public bool SwitchDevice(string? deviceId, string? deviceName, out string message)
    {
        message = "";
        lock (_gate)
        {
            if (_disposed)
            {
                message = "采集已释放";
                return false;
            }
            _preferredDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
            _preferredDeviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName;
            // Both old backends are detached and disposed under the lock before the new one opens;
            // this gap is where frames are lost, and a failing Dispose is only logged so the
            // switch still proceeds.
            var prevMedia = _media; _media = null;
            var prevWave = _wave; _wave = null;
            try { prevMedia?.Dispose(); } catch (Exception ex) { NordeLixLog.D($"meeting mic: 切换前停 MediaCapture 失败 {ex.Message}"); }
            try { prevWave?.Dispose(); } catch (Exception ex) { NordeLixLog.D($"meeting mic: 切换前停 WinMM 失败 {ex.Message}"); }
            var mediaErr = "";
            if (!ForceWinMm && StartMediaLocked(out mediaErr))
            {
                message = $"已切换声音来源:{deviceName}";
                return true;
            }
            // When WinMM is forced, MediaCapture was never tried, so the message names the forcing
            // instead of an empty error.
            var mErr = ForceWinMm ? "强制 WinMM" : mediaErr;
            if (StartWaveLocked(out var waveErr))
            {
                message = $"MediaCapture 不可用,声音来源已切到 WinMM 兜底:{deviceName}({mErr})";
                return true;
            }
            message = $"切换声音来源失败:MediaCapture:{mErr};WinMM:{waveErr}";
            return false;
        }
    }

    /// <summary>
    /// MediaCapture 采集中途失败时把采集切到 WinMM 兜底。
    /// </summary>
    public bool SwitchToFallback(out string message)
    {
        message = "";
        lock (_gate)
        {
            if (_disposed) return false;
            // Whichever backend is active is torn down here before WinMM is opened again.
            var prev = _media; _media = null;
            var prevWave = _wave; _wave = null;
            try { prev?.Dispose(); }
            catch (Exception ex) { NordeLixLog.D($"meeting mic: 停 MediaCapture 失败 {ex.Message}"); }
            try { prevWave?.Dispose(); }
            catch (Exception ex) { NordeLixLog.D($"meeting mic: 停 WinMM 失败 {ex.Message}"); }
            if (StartWaveLocked(out var waveErr))
            {
                message = $"已切换到 WinMM 兜底采集;{waveErr}";
                return true;
            }
            message = $"WinMM 兜底采集也启动失败:{waveErr}";
            return false;
        }
    }

    /// <summary>
    /// 停掉当前采集后重新启动,MediaCapture 优先,失败回落 WinMM。
    /// </summary>
    public bool RestartPrimary(out string message)
    {
        message = "";
        lock (_gate)
        {
            if (_disposed) return false;
            var prevMedia = _media; _media = null;
            var prevWave = _wave; _wave = null;
            try { prevMedia?.Dispose(); }
            catch (Exception ex) { NordeLixLog.D($"meeting mic: 重启前停 MediaCapture 失败 {ex.Message}"); }
            try { prevWave?.Dispose(); }
            catch (Exception ex) { NordeLixLog.D($"meeting mic: 重启前停 WinMM 失败 {ex.Message}"); }
            var mediaErr = "";
            if (!ForceWinMm && StartMediaLocked(out mediaErr))
            {
                message = "已重启 MediaCapture 采集";
                return true;
            }
            var mErr = ForceWinMm ? "强制 WinMM" : mediaErr;
            if (StartWaveLocked(out var waveErr))
            {
                message = $"MediaCapture 重启失败,已回落 WinMM:{mErr}";
                return true;
            }
            message = $"重启采集失败:MediaCapture:{mErr};WinMM:{waveErr}";
            return false;
        }
    }

    public string Describe()
    {
        lock (_gate)
        {
            if (_disposed) return "disposed";
            // Frame counts are read with Interlocked because capture callbacks increment them
            // without taking _gate.
            if (_media != null) return $"media frames={Interlocked.Read(ref _frames)} {_media.FormatDescription}";
            if (_wave != null) return $"winmm frames={Interlocked.Read(ref _frames)}";
            return "stopped";
        }
    }

    private bool StartMedia(out string error)
    {
        lock (_gate)
        {
            if (_disposed) { error = "已释放"; return false; }
            return StartMediaLocked(out error);
        }
    }

    /// <summary>
    /// 有效的录音设备选择:MediaCapture 与 WinMM 起采都走这里。
    /// 设置页指定优先;无指定时回落系统默认录音设备。
    /// 未允许回环麦克风时,设置页选中的回环端点(如立体声混音)不采,改用系统默认录音设备。
    /// </summary>
    private (string? Id, string? Name) EffectiveRecordingDevice()
    {
        // Callers already hold _gate, so the preferred fields are read consistently.
        var id = _preferredDeviceId;
        var name = _preferredDeviceName;
        // A loopback endpoint is dropped only when an Id was chosen, loopback microphones are not
        // allowed and the name looks loopback-like; it is then replaced by the default microphone.
        if (!string.IsNullOrEmpty(id)
            && !WindowsAudioDevices.AllowLoopbackMicrophone
            && WindowsAudioDevices.IsLoopbackLikeName(name))
        {
            NordeLixLog.D($"meeting mic: 设置页选中的是系统回环录音设备 {name},改选真实麦克风");
            id = null;
            name = null;
        }
        if (string.IsNullOrEmpty(id))
        {
            var def = WindowsAudioDevices.DefaultMicrophoneEndpoint();
            // With no default endpoint the result is (null, null), which the backends treat as the
            // system default.
            if (def != null)
            {
                id = def.Id;
                name = def.Name;
            }
        }
        return (id, name);
    }

    private bool StartMediaLocked(out string error)
    {
        var (recDeviceId, recDeviceName) = EffectiveRecordingDevice();
        var media = new MediaCaptureMic();
        // A null Id is passed through unchanged when no endpoint could be determined.
        if (media.Start(OnPcm, out error, recDeviceId))
        {
            _media = media;
            NordeLixLog.D($"meeting mic: MediaCapture 采集已启动(设备={recDeviceName ?? "系统默认"},首帧到达后记录实际格式)");
            return true;
        }
        // The failed instance is disposed with exceptions swallowed, and an empty error is
        // replaced so the caller always gets a reason.
        try { media.Dispose(); } catch (Exception) { }
        error = string.IsNullOrEmpty(error) ? "MediaCapture 初始化失败" : error;
        NordeLixLog.D($"meeting mic: MediaCapture 不可用 {error}");
        return false;
    }

    private bool StartWave(out string error)
    {
        lock (_gate)
        {
            if (_disposed) { error = "已释放"; return false; }
            return StartWaveLocked(out error);
        }
    }

    private bool StartWaveLocked(out string error)
    {
        var (recDeviceId, recDeviceName) = EffectiveRecordingDevice();
        // 按端点 Id 解析 waveIn 实例号;解析不到时用系统默认录音设备。
        uint deviceNumber;
        // The device number is chosen in this order: the waveIn number resolved from the endpoint,
        // then the default waveIn index, then an error if only loopback endpoints exist, then
        // uint.MaxValue.
        if (!string.IsNullOrEmpty(recDeviceId)
            && WindowsAudioDevices.ResolveWaveInDeviceId(recDeviceId, recDeviceName) is { } num)
        {
            deviceNumber = num;
        }
        else if (WindowsAudioDevices.DefaultWaveInDeviceIndex(out var onlyLoopback) is { } num2)
        {
            deviceNumber = num2;
        }
        else if (onlyLoopback)
        {
            // 系统只报得到回环端点(立体声混音/Wave Out Mix 这类):它不是真实麦克风,
            // 不能退到默认设备而误采播放器声音,直接报错。
            error = "系统录音设备只有系统回环端点(立体声混音等),无法采集麦克风声音;"
                    + "请插好麦克风/耳机,或在系统设置里选择真实麦克风";
            NordeLixLog.D($"meeting mic: {error}");
            return false;
        }
        else
        {
            // Reached when no index was found and the system did not report loopback-only
            // endpoints; the value is passed to WaveInMic unchanged.
            deviceNumber = uint.MaxValue;
        }
        var wave = new WaveInMic();
        if (wave.Start(OnPcm, out error, deviceNumber))
        {
            _wave = wave;
            return true;
        }
        try { wave.Dispose(); } catch (Exception) { }
        error = string.IsNullOrEmpty(error) ? "WinMM 采集启动失败" : error;
        return false;
    }

    private void OnPcm(byte[] pcm)
    {
        // Runs on the backend's capture thread without the lock; a frame is counted even if no
        // callback is set.
        Interlocked.Increment(ref _frames);
        _sink?.Invoke(pcm);
    }

    public void Dispose()
    {
        MediaCaptureMic? media;
        WaveInMic? wave;
        lock (_gate)
        {
            // A repeated Dispose returns here; the backends are disposed after the lock is
            // released, with exceptions swallowed.
            if (_disposed) return;
            _disposed = true;
            media = _media;
            wave = _wave;
            _media = null;
            _wave = null;
        }
        try { media?.Dispose(); } catch (Exception) { }
        try { wave?.Dispose(); } catch (Exception) { }
    }
}
