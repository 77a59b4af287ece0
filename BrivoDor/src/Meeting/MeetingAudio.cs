/*
 * Runs meeting audio as one capture path and one playback path over shared 16 kHz, 16-bit mono
 * PCM. Start opens playback first, then tries MediaCaptureMic and falls back to waveIn. In the
 * waveIn case, three 640-byte buffers are recycled by a background capture thread woken through an
 * event. Either way, each captured block is raised through PcmCaptured. Play queues at most twelve
 * 20 ms chunks, and a playback thread copies them into free waveOut buffers. Stop signals both
 * threads, resets the devices, joins the threads and frees the native buffers, while _gate guards
 * start, stop and the play queue.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议音频：采集优先使用 MediaCapture（系统 AEC），不可用时退回 WinMM waveIn；播放使用 WinMM waveOut。
/// 采集产生的 PCM16@16k 经 <see cref="PcmCaptured"/> 回调给音频链。
///
/// WinMM（waveIn/waveOut）是 Windows 的旧多媒体音频 API，16-bit / 单声道 / 16kHz 天然匹配语音 PCM 的传输格式，
/// 采集侧免重采样。
/// </summary>
public sealed class MeetingAudio : IDisposable
{
    /// <summary>
    /// Three buffers per direction, so one can be handled here while the others stay with the
    /// driver.
    /// </summary>
    private const int BufferCount = 3;
    private const int FrameBytes = 640; // 20ms @16k/16-bit/mono
    /// <summary>
    /// Tells waveInOpen and waveOutOpen that the callback argument is an event handle, which WinMM
    /// signals when a buffer completes.
    /// </summary>
    private const uint CallbackEvent = 0x00050000; // CALLBACK_EVENT

    // WinMM 共用格式：PCM 16k/16-bit/mono，16000*1*2 = 32000 bytes/sec。
    private static readonly WAVEFORMATEX Format = new()
    {
        wFormatTag = 1, // WAVE_FORMAT_PCM
        nChannels = 1,  // mono
        nSamplesPerSec = 16000,
        nAvgBytesPerSec = 16000 * 1 * 2,
        nBlockAlign = 1 * 2,
        wBitsPerSample = 16,
        cbSize = 0,
    };

    // ---------------- WinMM P/Invoke ----------------

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveInOpen(out nint hwi, uint deviceId, ref WAVEFORMATEX format,
        nint callback, nint instance, uint flags);

    /// <summary>
    /// The header calls take pointers into unmanaged memory rather than managed structs, so each
    /// header stays at a fixed address while the driver owns it.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(nint hwi, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(nint hwi, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(nint hwi, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(nint hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInStop(nint hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(nint hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(nint hwi);

    /// <summary>
    /// Fills text with the message for an MMRESULT code; used only by WaveInError.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveInGetErrorText(int code, System.Text.StringBuilder text, int size);

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveOutOpen(out nint hwo, uint deviceId, ref WAVEFORMATEX format,
        nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint hwo, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint hwo, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint hwo, nint header, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint hwo);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint hwo);

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveOutGetErrorText(int code, System.Text.StringBuilder text, int size);

    // ---------------- 结构体 ----------------

    private struct WAVEFORMATEX
    {
        /// <summary>
        /// Fields follow the native WAVEFORMATEX order, and the default sequential layout keeps
        /// them in that order when passed by ref. cbSize is 0 because plain PCM has no extra format
        /// bytes.
        /// </summary>
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    private struct WAVEHDR
    {
        /// <summary>
        /// Mirrors the native WAVEHDR field order. The loops copy it to and from unmanaged memory
        /// with StructureToPtr and PtrToStructure rather than using it in place.
        /// </summary>
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    /// <summary>
    /// Lets WinMM pick the default device instead of a numbered one.
    /// </summary>
    private const uint WaveMapper = 0xFFFFFFFF;
    /// <summary>
    /// Set by the driver once a buffer has been recorded or played; both loops poll it to find
    /// finished buffers.
    /// </summary>
    private const uint WhdrDone = 0x00000001;
    private const uint WhdrPrepared = 0x00000002;

    // ---------------- 状态 ----------------

    private readonly object _gate = new();
    /// <summary>
    /// Manual-reset, so a signal stays set until the loop resets it. One wake-up may cover several
    /// finished buffers, which is why the loops scan all three.
    /// </summary>
    private readonly EventWaitHandle _inEvent = new(false, EventResetMode.ManualReset);
    private readonly EventWaitHandle _outEvent = new(false, EventResetMode.ManualReset);
    /// <summary>
    /// Set by Stop to wake both loops at once.
    /// </summary>
    private readonly EventWaitHandle _stopEvent = new(false, EventResetMode.ManualReset);

    /// <summary>
    /// Zero means no waveIn device is open, which is the test CloseCapture and Stop use.
    /// </summary>
    private nint _hwi;
    private MediaCaptureMic? _mediaMic;
    private nint _hwo;
    private Thread? _captureThread;
    private Thread? _playThread;
    /// <summary>
    /// Volatile because the loops and Play read it on other threads without taking the lock.
    /// </summary>
    private volatile bool _stopping;

    /// <summary>
    /// Unmanaged WAVEHDR and data blocks. A zero entry means not allocated, which the close methods
    /// rely on when freeing.
    /// </summary>
    private readonly nint[] _inHeaders = new nint[BufferCount];
    private readonly nint[] _inData = new nint[BufferCount];

    private readonly nint[] _outHeaders = new nint[BufferCount];
    private readonly nint[] _outData = new nint[BufferCount];
    /// <summary>
    /// True while a buffer has been handed to waveOut; only PlayLoop and ClosePlayback read or
    /// write it.
    /// </summary>
    private readonly bool[] _outInUse = new bool[BufferCount];
    /// <summary>
    /// Guarded by _gate. Play fills it and PlayLoop drains it.
    /// </summary>
    private readonly Queue<byte[]> _playQueue = new();
    /// <summary>
    /// Makes a second Start, or a Stop without Start, do nothing.
    /// </summary>
    private bool _started;

    /// <summary>麦克风采集回调：每收到一块 PCM16@16k 即触发。</summary>
    public event Action<byte[]>? PcmCaptured;

    /// <summary>最近一次会议音频错误（供 UI 在启动失败时明示）.</summary>
    public string MicError { get; private set; } = "";
    /// <summary>
    /// Set when opening fails or on the first failed write of a session; cleared only when playback
    /// opens successfully.
    /// </summary>
    public string SpeakerError { get; private set; } = "";

    /// <summary>当前采集路径是否启用了系统 AEC（MediaCapture 路径为 true，WinMM 回退为 false）。</summary>
    public bool AecEnabled { get; private set; }

    public void Start()
    {
        lock (_gate)
        {
            // Playback opens before capture. Each path records its own error, and a failed path
            // does not stop the other.
            if (_started)
            {
                return;
            }

            _started = true;
            _stopping = false;
            // Cleared so the new loops are not stopped at once by the previous session's signal.
            _stopEvent.Reset();

            StartPlayback();
            StartCapture();
        }
    }

    /// <summary>采集：主路径 MediaCapture（系统 AEC）；启动失败再退回 WinMM。</summary>
    private void StartCapture()
    {
        // The handler wraps PcmCaptured, so an exception in a subscriber is logged and does not
        // reach the capture code.
        var mic = new MediaCaptureMic();
        if (mic.Start(pcm =>
        {
            try
            {
                PcmCaptured?.Invoke(pcm);
            }
            catch (Exception e)
            {
                NordeLixLog.D("meeting audio: pcm handler error " + e.Message);
            }
        }, out var error, null))
        {
            // On success waveIn stays closed and no capture thread starts; MediaCaptureMic
            // delivers blocks through the handler itself.
            _mediaMic = mic;
            AecEnabled = true;
            MicError = "";
            NordeLixLog.D("meeting audio: MediaCapture 采集已启动(AEC=on,48k→16k)");
            return;
        }

        // The failed instance is disposed before the fallback, so only one capture path is left
        // open.
        mic.Dispose();
        NordeLixLog.D("meeting audio: MediaCapture/AEC 不可用,退回 WinMM: " + error);
        AecEnabled = false;
        StartWaveInCapture();
    }

    /// <summary>WinMM 录音（MediaCapture 不可用时的回退）.</summary>
    private void StartWaveInCapture()
    {
        try
        {
            var format = Format;
            // WinMM signals _inEvent through this handle for each filled buffer, which wakes
            // CaptureLoop.
            var mr = waveInOpen(out _hwi, WaveMapper, ref format,
                _inEvent.SafeWaitHandle.DangerousGetHandle(), 0, CallbackEvent);
            if (mr != 0)
            {
                // Leaves _hwi at 0 so CloseCapture and Stop treat capture as not open.
                _hwi = 0;
                MicError = "打开麦克风失败:" + WaveInError(mr) + "(检查 Windows 设置 → 隐私 → 麦克风 是否允许桌面应用访问)";
                NordeLixLog.D("meeting audio: " + MicError);
                return;
            }

            // 一次性分配 3 块 640 字节缓冲（手工 Alloc/Free），
            // 生命周期与录音会话绑定，CloseCapture 内统一释放.
            var structSize = Marshal.SizeOf<WAVEHDR>();
            for (var i = 0; i < BufferCount; i++)
            {
                // Each buffer is allocated, prepared and queued before waveInStart, so recording
                // begins with the buffers already in the driver's queue.
                _inData[i] = Marshal.AllocHGlobal(FrameBytes);

                var hdr = new WAVEHDR
                {
                    lpData = _inData[i],
                    dwBufferLength = FrameBytes,
                    dwBytesRecorded = 0,
                    dwFlags = 0,
                };
                _inHeaders[i] = Marshal.AllocHGlobal(structSize);
                Marshal.StructureToPtr(hdr, _inHeaders[i], false);

                mr = waveInPrepareHeader(_hwi, _inHeaders[i], (uint)structSize);
                if (mr != 0)
                {
                    // A throw here lands in the catch, where CloseCapture unprepares and frees
                    // whatever this loop has already allocated.
                    throw new InvalidOperationException("waveInPrepareHeader 失败:" + WaveInError(mr));
                }

                mr = waveInAddBuffer(_hwi, _inHeaders[i], (uint)structSize);
                if (mr != 0)
                {
                    throw new InvalidOperationException("waveInAddBuffer 失败:" + WaveInError(mr));
                }
            }

            mr = waveInStart(_hwi);
            if (mr != 0)
            {
                throw new InvalidOperationException("waveInStart 失败:" + WaveInError(mr));
            }

            _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "meeting-mic" };
            _captureThread.Start();
            MicError = "";
            NordeLixLog.D("meeting audio: 麦克风 16kHz mono PCM 已启动");
        }
        catch (Exception e)
        {
            MicError = "打开麦克风失败:" + e.Message;
            NordeLixLog.D("meeting audio: " + MicError);
            if (_hwi != 0)
            {
                _ = waveInReset(_hwi);
            }

            // _hwi is nonzero here when the open succeeded, so CloseCapture also closes the
            // device.
            CloseCapture();
            _hwi = 0;
        }
    }

    /// <summary>WinMM 播放.</summary>
    private void StartPlayback()
    {
        try
        {
            var format = Format;
            var mr = waveOutOpen(out _hwo, WaveMapper, ref format,
                _outEvent.SafeWaitHandle.DangerousGetHandle(), 0, CallbackEvent);
            if (mr != 0)
            {
                _hwo = 0;
                SpeakerError = "打开扬声器失败:" + WaveOutError(mr);
                NordeLixLog.D("meeting audio: " + SpeakerError);
                return;
            }

            var structSize = Marshal.SizeOf<WAVEHDR>();
            for (var i = 0; i < BufferCount; i++)
            {
                _outData[i] = Marshal.AllocHGlobal(FrameBytes);

                var hdr = new WAVEHDR
                {
                    lpData = _outData[i],
                    dwBufferLength = FrameBytes,
                    dwFlags = 0,
                };
                _outHeaders[i] = Marshal.AllocHGlobal(structSize);
                Marshal.StructureToPtr(hdr, _outHeaders[i], false);

                // Headers are prepared here but not written; PlayLoop writes each one once it has
                // data for it.
                mr = waveOutPrepareHeader(_hwo, _outHeaders[i], (uint)structSize);
                if (mr != 0)
                {
                    throw new InvalidOperationException("waveOutPrepareHeader 失败:" + WaveOutError(mr));
                }

                _outInUse[i] = false;
            }

            _playThread = new Thread(PlayLoop) { IsBackground = true, Name = "meeting-speaker" };
            _playThread.Start();
            SpeakerError = "";
            NordeLixLog.D("meeting audio: 扬声器 16kHz mono PCM 已启动");
        }
        catch (Exception e)
        {
            SpeakerError = "打开扬声器失败:" + e.Message;
            NordeLixLog.D("meeting audio: " + SpeakerError);
            // Frees the buffers prepared so far and closes the device; Play then ignores input
            // because _hwo is 0.
            ClosePlayback();
            _hwo = 0;
        }
    }

    private void CaptureLoop()
    {
        // Waits up to 20 ms for a filled buffer or for Stop. WaitAny returns 0 for _inEvent and 1
        // for _stopEvent; on a timeout it returns WaitTimeout, which only restarts the wait.
        WaitHandle[] handles = [_inEvent, _stopEvent];
        var structSize = Marshal.SizeOf<WAVEHDR>();
        while (!_stopping)
        {
            int which;
            try
            {
                which = WaitHandle.WaitAny(handles, 20);
            }
            catch (ObjectDisposedException)
            {
                // Thrown if the events were disposed during the wait; this ends the thread.
                break;
            }

            if (which == 1)
            {
                break; // stop
            }

            if (which != 0)
            {
                continue; // timeout, tick again (bounded)
            }

            // Reset before the scan, so a buffer that finishes during the scan sets the event
            // again and is picked up on the next pass.
            _inEvent.Reset();

            for (var i = 0; i < BufferCount; i++)
            {
                if (_stopping)
                {
                    break;
                }

                var hdr = Marshal.PtrToStructure<WAVEHDR>(_inHeaders[i]);
                // Buffers still held by the driver lack DONE and are skipped.
                if ((hdr.dwFlags & WhdrDone) == 0)
                {
                    continue;
                }

                // Clamped to the 640-byte allocation. A zero-length buffer is queued again without
                // raising the event.
                var recorded = (int)Math.Min(hdr.dwBytesRecorded, FrameBytes);
                if (recorded > 0 && hdr.lpData != 0)
                {
                    // A new array for each block, so subscribers may keep it.
                    var pcm = new byte[recorded];
                    Marshal.Copy(hdr.lpData, pcm, 0, recorded);

                    try
                    {
                        PcmCaptured?.Invoke(pcm);
                    }
                    catch (Exception e)
                    {
                        NordeLixLog.D("meeting audio: pcm handler error " + e.Message);
                    }
                }

                // Once stopping, buffers are no longer queued again, so they are not handed back
                // to a device that Stop is resetting.
                if (_stopping)
                {
                    break;
                }

                hdr.dwBytesRecorded = 0;
                // Keeping PREPARED lets the same header be added again without another prepare
                // call.
                hdr.dwFlags &= ~WhdrDone; // clear DONE, keep PREPARED
                Marshal.StructureToPtr(hdr, _inHeaders[i], false);
                _ = waveInAddBuffer(_hwi, _inHeaders[i], (uint)structSize);
            }
        }
    }

    /// <summary>播放队列上限（块数），满了丢最旧的块。</summary>
    private const int PlayQueueCap = 12;

    /// <summary>推送要播放的 PCM（16 位单声道 @16k），超过一块（20ms）的部分被截掉。</summary>
    public void Play(byte[]? pcm)
    {
        // Returns without queuing when playback never opened or Stop has begun.
        if (pcm is null || pcm.Length == 0 || _hwo == 0 || _stopping)
        {
            return;
        }

        // A 960-byte input keeps only its first 640 bytes. Input up to 640 bytes is queued as the
        // same array, so later writes to it by the caller change what is played.
        var chunk = pcm.Length <= FrameBytes ? pcm : pcm.AsSpan(0, FrameBytes).ToArray();
        lock (_gate)
        {
            // At 12 queued chunks (240 ms), the oldest is dropped to make room.
            if (_playQueue.Count >= PlayQueueCap)
            {
                _playQueue.Dequeue();
            }

            _playQueue.Enqueue(chunk);
        }
    }

    private void PlayLoop()
    {
        WaitHandle[] handles = [_outEvent, _stopEvent];
        var structSize = Marshal.SizeOf<WAVEHDR>();
        while (!_stopping)
        {
            int which;
            try
            {
                // Wakes on a completed buffer, on Stop, or every 10 ms. On a timeout it still
                // scans, because a chunk queued while no buffer is playing produces no completion
                // event to wake it.
                which = WaitHandle.WaitAny(handles, 10);
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            if (which == 1)
            {
                break;
            }

            if (which == 0)
            {
                _outEvent.Reset();
            }

            for (var i = 0; i < BufferCount; i++)
            {
                if (_stopping)
                {
                    break;
                }

                var hdr = Marshal.PtrToStructure<WAVEHDR>(_outHeaders[i]);
                // A submitted buffer is free again once the driver marks it DONE.
                if (_outInUse[i] && (hdr.dwFlags & WhdrDone) != 0)
                {
                    _outInUse[i] = false;
                }

                if (!_outInUse[i])
                {
                    byte[]? chunk = null;
                    lock (_gate)
                    {
                        if (_playQueue.Count > 0)
                        {
                            chunk = _playQueue.Dequeue();
                        }
                    }

                    // Without a queued chunk the buffer stays free and nothing is written for it.
                    if (chunk is not null && hdr.lpData != 0)
                    {
                        Marshal.Copy(chunk, 0, hdr.lpData, chunk.Length);
                        // The length is the chunk's, at most 640 bytes because Play truncates, so
                        // it fits the allocated block.
                        hdr.dwBufferLength = (uint)chunk.Length;
                        hdr.dwBytesRecorded = 0;
                        // Resetting the flags to PREPARED drops DONE from the previous round
                        // before the buffer is resubmitted.
                        hdr.dwFlags = WhdrPrepared;
                        Marshal.StructureToPtr(hdr, _outHeaders[i], false);
                        var wr = waveOutWrite(_hwo, _outHeaders[i], (uint)structSize);
                        // On failure the chunk is dropped and the buffer stays free; only the
                        // first error of the session is recorded.
                        if (wr != 0)
                        {
                            if (SpeakerError.Length == 0)
                            {
                                SpeakerError = "播放会议声音失败:" + WaveOutError(wr);
                                NordeLixLog.D("meeting audio: " + SpeakerError);
                            }
                        }
                        else
                        {
                            _outInUse[i] = true;
                        }
                    }
                }
            }
        }
    }

    /// <summary>停止采集与播放，并释放 MediaCapture 与 WinMM 资源.</summary>
    public void Stop()
    {
        // Under the lock it marks stopping, wakes both loops, stops MediaCapture, and halts waveIn
        // and waveOut so the driver hands back its buffers before they are freed.
        lock (_gate)
        {
            if (!_started)
            {
                return;
            }

            _started = false;
            _stopping = true;
            _stopEvent.Set();

            // MediaCapture 采集：停掉并释放
            var mic = _mediaMic;
            _mediaMic = null;

            if (mic != null)
            {
                try { mic.Stop(); } catch { }
                try { mic.Dispose(); } catch { }
            }

            try
            {
                if (_hwi != 0)
                {
                    _ = waveInStop(_hwi);
                }
            }
            catch
            {
            }

            try
            {
                if (_hwi != 0)
                {
                    _ = waveInReset(_hwi);
                }
            }
            catch
            {
            }

            try
            {
                if (_hwo != 0)
                {
                    _ = waveOutReset(_hwo);
                }
            }
            catch
            {
            }
        }

        // Joined outside the lock because PlayLoop takes _gate to dequeue. Each join waits at most
        // 800 ms.
        JoinQuietly(_captureThread, 800);
        JoinQuietly(_playThread, 800);

        _captureThread = null;
        _playThread = null;

        // Runs after the joins, so the loops have normally stopped using the headers before they
        // are unprepared and freed.
        CloseCapture();
        ClosePlayback();

        lock (_gate)
        {
            // Queued chunks are discarded, so a later Start does not play audio from this session.
            _playQueue.Clear();
        }
    }

    /// <summary>
    /// Unprepares each header before freeing it, zeroes every freed slot, then closes the device.
    /// With _hwi at 0 it does nothing, so calling it again has no effect.
    /// </summary>
    private void CloseCapture()
    {
        var structSize = Marshal.SizeOf<WAVEHDR>();

        if (_hwi != 0)
        {
            for (var i = 0; i < BufferCount; i++)
            {
                if (_inHeaders[i] != 0)
                {
                    try
                    {
                        _ = waveInUnprepareHeader(_hwi, _inHeaders[i], (uint)structSize);
                    }
                    catch
                    {
                    }

                    Marshal.FreeHGlobal(_inHeaders[i]);
                    _inHeaders[i] = 0;
                }

                if (_inData[i] != 0)
                {
                    Marshal.FreeHGlobal(_inData[i]);
                    _inData[i] = 0;
                }
            }

            try
            {
                _ = waveInClose(_hwi);
            }
            catch
            {
            }

            _hwi = 0;
        }
    }

    private void ClosePlayback()
    {
        var structSize = Marshal.SizeOf<WAVEHDR>();

        if (_hwo != 0)
        {
            for (var i = 0; i < BufferCount; i++)
            {
                if (_outHeaders[i] != 0)
                {
                    try
                    {
                        _ = waveOutUnprepareHeader(_hwo, _outHeaders[i], (uint)structSize);
                    }
                    catch
                    {
                    }

                    Marshal.FreeHGlobal(_outHeaders[i]);
                    _outHeaders[i] = 0;
                    // Cleared so a later session starts with every buffer free.
                    _outInUse[i] = false;
                }

                if (_outData[i] != 0)
                {
                    Marshal.FreeHGlobal(_outData[i]);
                    _outData[i] = 0;
                }
            }

            try
            {
                _ = waveOutClose(_hwo);
            }
            catch
            {
            }

            _hwo = 0;
        }
    }

    /// <summary>
    /// Exceptions from Join are ignored. On a timeout it returns while the thread may still be
    /// running.
    /// </summary>
    private static void JoinQuietly(Thread? thread, int milliseconds)
    {
        try
        {
            thread?.Join(milliseconds);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads up to 256 characters of WinMM's message. It falls back to the numeric code when no
    /// text comes back or the call throws.
    /// </summary>
    private static string WaveInError(int code)
    {
        var sb = new System.Text.StringBuilder(256);
        try
        {
            _ = waveInGetErrorText(code, sb, sb.Capacity);
        }
        catch
        {
        }

        return sb.Length > 0 ? sb.ToString() : $"waveIn 错误 {code}";
    }

    private static string WaveOutError(int code)
    {
        var sb = new System.Text.StringBuilder(256);
        try
        {
            _ = waveOutGetErrorText(code, sb, sb.Capacity);
        }
        catch
        {
        }

        return sb.Length > 0 ? sb.ToString() : $"waveOut 错误 {code}";
    }

    /// <summary>
    /// Stop runs first so the loops are told to exit before the events they wait on are disposed. A
    /// thread still waiting after its join timed out ends through the loops'
    /// ObjectDisposedException catch.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _inEvent.Dispose();
        _outEvent.Dispose();
        _stopEvent.Dispose();
    }
}
