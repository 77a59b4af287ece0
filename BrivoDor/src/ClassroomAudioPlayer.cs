/*
 * Plays 16-bit mono 48 kHz PCM on a waveOut device opened without a callback. Play, on the
 * decoder's thread, only queues blocks. A background pump thread owns six unmanaged device
 * buffers, polls them for completion and fills free ones with queued audio or silence. Start opens
 * the device and launches the pump. Stop signals the pump, resets the device and frees the
 * buffers, after which Start can run again; SwitchDevice chains the two.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 课堂音频播放(Windows 学生端):waveOut 直通 48 kHz 单声道 16bit PCM。
///
/// PCM 由解码器线程经 <see cref="Play"/> 交入,播放泵线程独占 waveOut 操作;
/// 跨线程只靠并发队列与 Event,不碰 UI 线程。
/// 队列到上限时丢最老的块,延迟有上限。
/// </summary>
internal sealed class ClassroomAudioPlayer : IDisposable
{
    private const int SampleRate = 48000;          // 解码后字节流的真实采样率
    private const int Channels = 1;                // 单声道
    private const int FrameSamples = 960;          // 20ms @48k，Opus 帧
    /// <summary>
    /// 单块字节长度 = 960 样本 × 1 声道 × 2 字节 = 1920 B（20ms）。
    /// </summary>
    private const int FrameBytes = FrameSamples * Channels * 2; // 1920B：960 样本 × 1 声道 × 16bit
    /// <summary>
    /// 设备缓冲块数 = 6（120ms）。
    /// </summary>
    private const int BufferCount = 6;             // 120ms
    /// <summary>
    /// With 20 ms blocks, real audio starts only once 4 blocks (80 ms) are queued; until then the
    /// pump feeds silence.
    /// </summary>
    private const int PrimeFrames = 4;             // 80ms 起播
    /// <summary>
    /// 入队上限 = 12 块,超出时丢最老的块。
    /// </summary>
    private const int QueueLimit = 12;
    private const uint WaveMapper = 0xFFFFFFFF;
    private const uint WhdrPrepared = 0x2;
    private const uint WhdrDone = 0x1;

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WAVEFORMATTEX
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public nint lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags, dwLoops;
        public nint lpNext, reserved;
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out nint h, uint deviceId, ref WAVEFORMATTEX format,
        nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint h, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint h, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint h, nint header, uint size);
    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint h);
    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint h);

    /// <summary>
    /// The handle, header and data arrays and _inUse are touched by the pump while it runs and by
    /// Start and Stop otherwise. _inUse[i] is true from a successful waveOutWrite until the driver
    /// sets that header's done flag.
    /// </summary>
    private nint _hwo;
    private readonly nint[] _headers = new nint[BufferCount];
    private readonly nint[] _data = new nint[BufferCount];
    private readonly bool[] _inUse = new bool[BufferCount];
    private readonly ConcurrentQueue<byte[]> _queue = new();
    private AutoResetEvent? _blockEvent;
    private ManualResetEvent? _stopEvent;
    private Thread? _pump;
    private volatile bool _stopping;
    private volatile bool _deviceReady;
    private bool _primed;
    /// <summary>课堂音频播放设备(waveOut 设备ID)。默认 WAVE_MAPPER。</summary>
    private uint _waveOutDeviceId = WaveMapper;
    private int _frameLogs;
    private long _frameCount;

    public string? LastError { get; private set; }
    public long Underruns { get; private set; }
    public long Dropped { get; private set; }
    public long PlayedFrames { get; private set; }

    /// <summary>
    /// 打开播放设备,**直通 48 kHz**,此处不做重采样。
    /// </summary>
    /// <param name="deviceId">waveOut 设备 ID。默认 WAVE_MAPPER(0xFFFFFFFF)=系统默认。
    /// 指定设备打开失败时自动回退 WAVE_MAPPER。</param>
    public bool Start(uint deviceId = WaveMapper)
    {
        // Returns true at once when the device is already open, without looking at deviceId, which
        // is why SwitchDevice stops first.
        if (_deviceReady) return true;
        _waveOutDeviceId = deviceId;

        // Format tag 1 is PCM. 48000 samples × 2 bytes × 1 channel gives 96000 bytes per second
        // and a 2-byte block.
        var format = new WAVEFORMATTEX
        {
            wFormatTag = 1, nChannels = 1,
            nSamplesPerSec = SampleRate, nAvgBytesPerSec = SampleRate * 2 * Channels,
            nBlockAlign = (ushort)(2 * Channels), wBitsPerSample = 16, cbSize = 0
        };
        // A callback and flags of 0 mean no completion notice, so the pump learns that a buffer
        // has finished only by polling its done flag.
        int mm = waveOutOpen(out _hwo, _waveOutDeviceId, ref format, 0, 0, 0);
        // 指定设备打开失败(未安装/无效/被占用)回退 WAVE_MAPPER。
        if (mm != 0 && _waveOutDeviceId != WaveMapper)
        {
            NordeLixLog.D($"classroom audio: 指定播放设备 {_waveOutDeviceId} 打开失败 code={mm},回退系统默认");
            _waveOutDeviceId = WaveMapper;
            mm = waveOutOpen(out _hwo, WaveMapper, ref format, 0, 0, 0);
        }
        if (mm != 0)
        {
            LastError = $"waveOutOpen(48k) 失败 code={mm}";
            NordeLixLog.D("classroom audio: " + LastError);
            return false;
        }
        if (_waveOutDeviceId != WaveMapper)
            NordeLixLog.D($"classroom audio: 使用指定播放设备索引 {_waveOutDeviceId}");

        // Each slot gets its own 1920-byte unmanaged data block and header. They are prepared once
        // here and reused for every write until Stop unprepares and frees them.
        for (int i = 0; i < BufferCount; i++)
        {
            _data[i] = Marshal.AllocHGlobal(FrameBytes);
            var hdr = new WAVEHDR { lpData = _data[i], dwBufferLength = FrameBytes, dwFlags = 0 };
            _headers[i] = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEHDR>());
            Marshal.StructureToPtr(hdr, _headers[i], false);
            waveOutPrepareHeader(_hwo, _headers[i], (uint)Marshal.SizeOf<WAVEHDR>());
        }

        _blockEvent?.Dispose();
        _stopEvent?.Dispose();
        _blockEvent = new AutoResetEvent(false);
        _stopEvent = new ManualResetEvent(false);
        _pump = new Thread(PumpLoop) { IsBackground = true, Name = "pl-classroom-audio" };
        _stopping = false;
        _primed = false;
        _pump.Start();
        _deviceReady = true;
        NordeLixLog.D("classroom audio: 48kHz 直通播放器已启动(无重采样,起播缓冲 80ms)");
        return true;
    }

    /// <summary>解码线程调用：把一块 48k PCM 排队。</summary>
    public void Play(byte[] pcm)
    {
        if (!_deviceReady || _stopping || pcm is null || pcm.Length == 0) return;

        // 诊断：前 8 帧打印长度，之后每 500 帧打印统计。
        if (_frameLogs < 8)
        {
            _frameLogs++;
            if (FirstFrameBytes == 0) FirstFrameBytes = pcm.Length;
            // The millisecond figure is samples over rate: a 1920-byte block is 960 samples, and
            // 960 × 1000 / 48000 = 20 ms.
            NordeLixLog.D($"classroom audio: 帧#{_frameLogs} len={pcm.Length}B({pcm.Length / 2 * 1000 / SampleRate}ms)");
        }
        else if (++_frameCount % 500 == 0)
        {
            NordeLixLog.D($"classroom audio: 统计 播放={PlayedFrames} underrun={Underruns} 丢弃={Dropped} 小帧={SmallFrames} 大帧={BigFrames}");
        }
        if (pcm.Length < FrameBytes) SmallFrames++;
        else if (pcm.Length > FrameBytes) BigFrames++;

        // 队列到上限时丢最老的块。
        while (_queue.Count >= QueueLimit && _queue.TryDequeue(out _))
            Dropped++;
        // While 12 or more blocks wait, the oldest are discarded first, so with one caller at most
        // 12 blocks (about 240 ms) are queued after this enqueue. The event wakes the pump instead
        // of letting it sleep out its 10 ms wait.
        _queue.Enqueue(pcm);
        _blockEvent?.Set();
    }

    private void PumpLoop()
    {
        var handles = new WaitHandle[] { _blockEvent!, _stopEvent! };
        int headerSize = Marshal.SizeOf<WAVEHDR>();
        var silence = new byte[FrameBytes];
        while (!_stopping)
        {
            int sig;
            // Because there is no driver callback, the 10 ms timeout keeps the loop scanning for
            // finished buffers even when no audio arrives. A disposed handle ends the loop.
            try { sig = WaitHandle.WaitAny(handles, 10); }
            catch (ObjectDisposedException) { break; }
            if (sig == 1) break;                       // stopEvent
            if (sig == 0) _blockEvent!.Reset();        // blockEvent：消费完事件再扫描

            // 回收已完成的头。
            for (int i = 0; i < BufferCount; i++)
            {
                if (_inUse[i] && (Marshal.PtrToStructure<WAVEHDR>(_headers[i]).dwFlags & WhdrDone) != 0) _inUse[i] = false;
            }

            for (int i = 0; i < BufferCount; i++)
            {
                if (_stopping) break;
                if (_inUse[i]) continue;
                // 起播缓冲：先攒够几块再开始写真实音频。
                if (!_primed)
                {
                    // Before priming, each free slot gets 20 ms of silence, so the device keeps
                    // running while the queue fills.
                    if (_queue.Count < PrimeFrames) { WriteBlock(i, silence, headerSize); continue; }
                    _primed = true;
                }
                // Once primed, the player stays primed until Stop. From then on an empty queue
                // counts an underrun and plays silence instead of stalling.
                if (!_queue.TryDequeue(out var unit)) { Underruns++; WriteBlock(i, silence, headerSize); continue; }
                // 大块拆成多个设备块依次写入空闲块。
                int consumed = 0;
                do
                {
                    if (i >= BufferCount) break;       // 块不够写，剩余丢弃
                    if (_inUse[i]) { i++; continue; }
                    // Oversized blocks are split into 1920-byte pieces across free slots: a
                    // 3840-byte block fills two slots, and pieces that find no free slot before
                    // the last index are lost.
                    int len = Math.Min(unit.Length - consumed, FrameBytes);
                    WriteBlock(i, AsSegment(unit, consumed, len), headerSize);
                    consumed += len; i++;
                } while (consumed < unit.Length);
                PlayedFrames++;
            }
        }
    }

    private long SmallFrames { get; set; }
    private long BigFrames { get; set; }
    private int FirstFrameBytes { get; set; }

    /// <summary>
    /// 从块切出 [offset,offset+len) 视为一块。
    /// offset=0 且 len=全长 直接返回原引用。
    /// </summary>
    private static byte[] AsSegment(byte[] src, int offset, int len)
    {
        if (offset == 0 && len == src.Length) return src;
        var seg = new byte[len];
        System.Buffer.BlockCopy(src, offset, seg, 0, len);
        return seg;
    }

    private void WriteBlock(int i, byte[] frame, int headerSize)
    {
        var hdr = Marshal.PtrToStructure<WAVEHDR>(_headers[i]);
        var dst = hdr.lpData;
        if (dst == nint.Zero) return;
        // At most one device block's worth is copied. The length field is rewritten every time, so
        // a 960-byte block plays as a 10 ms buffer.
        int n = Math.Min(frame.Length, FrameBytes);
        Marshal.Copy(frame, 0, dst, n);
        hdr.dwBufferLength = (uint)n;
        hdr.dwFlags = WhdrPrepared;
        Marshal.StructureToPtr(hdr, _headers[i], false);
        // The slot is marked busy only if the driver accepted the write, so a rejected write
        // leaves it free for the next pass.
        if (waveOutWrite(_hwo, _headers[i], (uint)headerSize) == 0) _inUse[i] = true;
    }

    /// <summary>运行中切换播放设备:停旧流并以新设备重开。</summary>
    public bool SwitchDevice(uint deviceId)
    {
        if (_deviceReady) Stop();
        return Start(deviceId);
    }

    public void Stop()
    {
        if (!_deviceReady) return;
        // _stopping is set first so that Play rejects new blocks and the pump loop exits. The stop
        // event wakes the pump from its wait, and Join waits at most 500 ms.
        _stopping = true;
        try { _stopEvent?.Set(); } catch (Exception) { }
        try { _pump?.Join(500); } catch (Exception) { }
        _pump = null;

        // Reset hands every pending buffer back before the headers are unprepared and their memory
        // freed.
        waveOutReset(_hwo);
        for (int i = 0; i < BufferCount; i++)
        {
            try { waveOutUnprepareHeader(_hwo, _headers[i], (uint)Marshal.SizeOf<WAVEHDR>()); } catch (Exception) { }
            if (_data[i] != nint.Zero) Marshal.FreeHGlobal(_data[i]);
            if (_headers[i] != nint.Zero) Marshal.FreeHGlobal(_headers[i]);
            _data[i] = nint.Zero; _headers[i] = nint.Zero;
            _inUse[i] = false;
        }
        try { waveOutClose(_hwo); } catch (Exception) { }
        _hwo = nint.Zero;
        // Clearing the queue and _primed makes the next Start buffer 80 ms afresh instead of
        // playing stale audio.
        _deviceReady = false;
        _queue.Clear();
        _primed = false;
        NordeLixLog.D("classroom audio: 播放器已停止");
    }

    public void Dispose()
    {
        Stop();
        _blockEvent?.Dispose();
        _stopEvent?.Dispose();
    }
}
