/*
 * Plays incoming mono 16-bit audio through the legacy waveOut API. Enqueue, which may run on any
 * thread, decodes bytes into a short ring under _lock. A worker thread repeatedly finds a header
 * the device has finished, takes up to one chunk from the ring (or silence while priming or short)
 * and submits it. Header state lives in unmanaged memory: the driver sets its done bit and the
 * worker polls it, because the device is opened without a callback. Start allocates the device and
 * headers before the worker runs; Stop signals the worker, waits on _exited, then frees them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace NordeLix;

/// <summary>
/// 收端共享音频播放器：PCM S16LE 单声道经 <see cref="Enqueue"/> 进入环形缓冲，
/// 工作线程通过 WinMM waveOut 以 4 个 × 100 ms 缓冲循环播放，起播前先攒 <see cref="PrimeMs"/> 抖动缓冲。
///
/// waveOutOpen 失败时静默不播，仅记日志。
///
/// <para><c>Stop</c> 先 waveOutReset，再最多等 3 秒工作线程退出；未退出时不再触碰非托管缓冲
/// (不 Unprepare / 不 FreeHGlobal / 不 waveOutClose)，宁泄漏不崩。</para>
/// </summary>
public sealed class ShareAudioPlayer
{
    public const int DefaultSampleRate = 48000;
    public const int PrimeMs = 180;
    private const int ChunkMs = 100;
    private const int RingMs = 2000;
    private const int BufferCount = 4;

    /// <summary>
    /// The derived sizes below come from the constructor; at 48000 Hz they are 8640 prime frames,
    /// 4800 chunk frames and a 96000-frame ring.
    /// </summary>
    private readonly int _sampleRate;
    private readonly int _primeFrames;
    private readonly int _chunkFrames;
    private readonly short[] _ring;
    private int _head;              // ring read index (frames)
    private int _count;             // available frames
    /// <summary>
    /// Cleared only by Start; after the first prime, an underrun does not re-prime, and short
    /// chunks are padded with silence instead.
    /// </summary>
    private bool _primed;
    /// <summary>
    /// Volatile because the worker polls it while Start and Stop write it from other threads.
    /// </summary>
    private volatile bool _running;
    private Thread? _worker;

    /// <summary>
    /// Diagnostic counters; Overflows, Underruns, Trimmed and PlayedFrames change under _lock, and
    /// WriteFailures and _writes change only on the worker thread.
    /// </summary>
    public int Underruns;
    public int Overflows, Trimmed;
    public long PlayedFrames;
    private long _writes;
    public long WriteFailures;

    // ---- waveOut P/Invoke (winmm.dll)
    private const int WAVE_MAPPER = -1;
    /// <summary>
    /// The driver sets this bit in a header once it has played it; Start also sets it on new
    /// headers so they count as free.
    /// </summary>
    private const uint WHDR_DONE = 1;
    private const ushort WAVE_FORMAT_PCM = 1;

    private readonly object _lock = new();
    private readonly ManualResetEventSlim _exited = new(false);
    private IntPtr _waveOut = IntPtr.Zero;
    private readonly List<IntPtr> _buffers = [];
    /// <summary>
    /// Indexed in parallel with _buffers; after Start only the worker thread changes it.
    /// </summary>
    private bool[] _bufferFree = Array.Empty<bool>();

    public ShareAudioPlayer(int sampleRate = DefaultSampleRate)
    {
        _sampleRate = sampleRate;
        // Integer division truncates; at 44100 Hz this gives 7938 prime frames, 4410 chunk frames
        // and an 88200-frame ring.
        _primeFrames = sampleRate * PrimeMs / 1000;
        _chunkFrames = sampleRate * ChunkMs / 1000;
        _ring = new short[sampleRate * RingMs / 1000];
    }

    /// <summary>打开 waveOut 并起工作线程。已在播放 ⇒ true；waveOutOpen 失败 ⇒ false(静默不播)。</summary>
    public bool Start()
    {
        // A second Start returns true without reopening the device.
        if (_running)
        {
            return true;
        }
        // Headers left behind by a worker that did not exit in Stop are never reused; no new device
        // is opened until that worker has exited.
        if (_buffers.Count > 0)
        {
            if (!_exited.IsSet)
            {
                return false;
            }
            _buffers.Clear();
        }
        // The format must agree with how Enqueue decodes input: one channel, 2 bytes per frame, so
        // 96000 bytes per second at 48 kHz.
        var fmt = new WAVEFORMATEX
        {
            wFormatTag = WAVE_FORMAT_PCM,
            nChannels = 1,
            nSamplesPerSec = (uint)_sampleRate,
            wBitsPerSample = 16,
            nBlockAlign = 2,                                  // 16 bit × 1 ch / 8
            nAvgBytesPerSec = (uint)(_sampleRate * 2),
            cbSize = 0
        };
        // Null callback and zero flags mean no completion notification; finished buffers are found
        // by polling WHDR_DONE in TakeFreeBuffer.
        var rc = waveOutOpen(out _waveOut, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
        if (rc != 0)
        {
            NordeLixLog.D($"shareAudioPlayer: waveOutOpen 失败 rc={rc},共享声音本端不外放");
            _waveOut = IntPtr.Zero;
            return false;
        }

        // At 48 kHz each buffer holds 4800 frames, or 9600 bytes.
        var bufSize = _chunkFrames * 2;   // 字节 (单声道 16 bit)
        for (var i = 0; i < BufferCount; i++)
        {
            var hdrPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEHDR>());
            var dataPtr = Marshal.AllocHGlobal(bufSize);
            var hdr = new WAVEHDR
            {
                lpData = dataPtr,
                dwBufferLength = (uint)bufSize,
                dwFlags = WHDR_DONE
            };
            // The header must sit in unmanaged memory because the driver keeps its address and
            // updates dwFlags there; managed code reads it back with PtrToStructure.
            Marshal.StructureToPtr(hdr, hdrPtr, false);
            _buffers.Add(hdrPtr);
            // Each header is prepared once here, reused for every write and unprepared only in
            // Stop.
            waveOutPrepareHeader(_waveOut, hdrPtr, Marshal.SizeOf<WAVEHDR>());
        }
        _bufferFree = new bool[_buffers.Count];
        for (var i = 0; i < _bufferFree.Length; i++)
        {
            _bufferFree[i] = true;
        }

        // Everything the worker uses, including the reset exit signal, is in place before the
        // thread starts, so Stop waits on this run's signal.
        _running = true;
        _primed = false;
        _exited.Reset();
        _worker = new Thread(Loop) { IsBackground = true, Name = "pl-share-audio-play" };
        _worker.Start();
        NordeLixLog.D($"shareAudioPlayer: 已启动(relay 音频,{_sampleRate} Hz 单声道,抖动缓冲 {PrimeMs}ms " +
                      $"设备={DeviceName()} 缓冲={BufferCount}×{ChunkMs}ms)");
        return true;
    }

    private string DeviceName()
    {
        try
        {
            var caps = default(WAVEOUTCAPS);
            // Queries device index 0 only for the log line; any failure or exception yields "?".
            if (waveOutGetDevCaps(0, ref caps, Marshal.SizeOf<WAVEOUTCAPS>()) == 0)
            {
                return caps.szPname;
            }
        }
        catch
        {
        }
        return "?";
    }

    public void Stop()
    {
        if (!_running)
        {
            return;
        }
        NordeLixLog.D($"shareAudioPlayer: Stop 进入(已写 {_writes} 次)");
        // Clearing the flag first makes LoopCore leave at its next check; waveOutReset then
        // returns any queued buffers marked done.
        _running = false;
        if (_waveOut != IntPtr.Zero)
        {
            try
            { waveOutReset(_waveOut); }
            catch
            { }
        }
        // The worker may be inside waveOutWrite on a non-draining device; Reset above should unstick it.
        // Wait a bounded window, then stop waiting. The native buffers are never released afterwards,
        // since a detached worker may still touch _waveOut / _buffers.
        if (!_exited.Wait(TimeSpan.FromSeconds(3)))
        {
            NordeLixLog.D("shareAudioPlayer: 工作线程 3s 未退出 ⇒ 保留非托管缓冲不释放(宁泄漏不崩)");
            // The handle is dropped so a later Start opens a fresh device; the ring is emptied so
            // stale audio is not replayed.
            _worker = null;
            _waveOut = IntPtr.Zero;
            lock (_lock)
            {
                _head = 0;
                _count = 0;
            }
            return;
        }
        _worker = null;
        if (_waveOut != IntPtr.Zero)
        {
            // A write submitted after the first reset is returned here before any header is released.
            try
            { waveOutReset(_waveOut); }
            catch
            { }
            // Each header is unprepared before its data block and the header itself are freed; the
            // data pointer is read from the unmanaged header.
            foreach (var hdrPtr in _buffers)
            {
                try
                {
                    waveOutUnprepareHeader(_waveOut, hdrPtr, Marshal.SizeOf<WAVEHDR>());
                    var hdr = Marshal.PtrToStructure<WAVEHDR>(hdrPtr);
                    if (hdr.lpData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(hdr.lpData);
                    }
                    Marshal.FreeHGlobal(hdrPtr);
                }
                catch
                { }
            }
            _buffers.Clear();
            try
            { waveOutClose(_waveOut); }
            catch
            { }
            _waveOut = IntPtr.Zero;
        }
        // Emptying the ring makes the next Start prime from new data only.
        lock (_lock)
        {
            _head = 0;
            _count = 0;
        }
    }

    /// <summary>送入 PCM S16LE 单声道；缓冲满时覆盖最旧样本。未在播放时顺带 <see cref="Start"/>。</summary>
    public void Enqueue(byte[] pcm)
    {
        // A trailing odd byte is ignored: 5 bytes give frames = 2.
        if (pcm.Length < 2)
        {
            return;
        }
        var frames = pcm.Length / 2;
        lock (_lock)
        {
            for (var i = 0; i < frames; i++)
            {
                // Little-endian: bytes 0x34 then 0x12 give the sample 0x1234.
                var s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                if (_count < _ring.Length)
                {
                    _ring[(_head + _count) % _ring.Length] = s;
                    _count++;
                }
                else
                {
                    // When the ring is full, (_head+_count) wraps to _head, so the new sample
                    // replaces the oldest one and the read index moves past it; _count stays at
                    // the ring length.
                    _ring[(_head + _count) % _ring.Length] = s;
                    _head = (_head + 1) % _ring.Length;
                    Overflows++;
                }
            }
            // If waveOutOpen fails, _running stays false, so every later Enqueue tries to open the
            // device again. Starting under the lock keeps concurrent callers from opening twice.
            if (!_running)
            {
                Start();
            }
        }
    }

    /// <summary>
    /// Called only on the worker; returns the first slot that is free by its local flag or by the
    /// driver's done bit, or -1 while all four are queued.
    /// </summary>
    private int TakeFreeBuffer()
    {
        for (var i = 0; i < _buffers.Count; i++)
        {
            if (_bufferFree[i])
            {
                return i;
            }
            if ((Marshal.PtrToStructure<WAVEHDR>(_buffers[i]).dwFlags & WHDR_DONE) != 0)
            {
                _bufferFree[i] = true;
                return i;
            }
        }
        return -1;
    }

    private void Loop()
    {
        try
        {
            LoopCore();
        }
        finally
        {
            // Set even if LoopCore throws, so Stop does not wait the full 3 seconds for a thread
            // that has already died.
            _exited.Set();
        }
    }

    private void LoopCore()
    {
        var chunkBytes = new byte[_chunkFrames * 2];
        while (_running)
        {
            // With all four 100 ms buffers queued, about 400 ms is already on the device, so
            // polling every 5 ms is enough.
            var slot = TakeFreeBuffer();
            if (slot < 0)
            {
                Thread.Sleep(5);
                continue;
            }
            var silent = false;
            var avail = 0;
            lock (_lock)
            {
                // Priming: until primeFrames accumulate, submit silence and do not start draining.
                if (!_primed)
                {
                    // At 48 kHz, silent chunks go out until 8640 frames (180 ms) are buffered;
                    // after that real audio is drained.
                    if (_count >= _primeFrames)
                    {
                        _primed = true;
                    }
                    else
                    {
                        silent = true;
                    }
                }
                if (!silent)
                {
                    // 积压超过 2 倍抖动缓冲 ⇒ 丢掉旧数据，回到实时
                    var tail = _primeFrames * 2;
                    // At 48 kHz the threshold is 17280 frames; with 20000 queued, 11360 oldest
                    // frames are dropped, leaving 8640, and this chunk then takes 4800.
                    if (_count > tail)
                    {
                        var trim = _count - _primeFrames;
                        _head = (_head + trim) % _ring.Length;
                        _count -= trim;
                        Trimmed += trim;
                    }
                    avail = Math.Min(_chunkFrames, _count);
                    for (var i = 0; i < avail; i++)
                    {
                        var s = _ring[(_head + i) % _ring.Length];
                        chunkBytes[i * 2] = (byte)(s & 0xFF);
                        chunkBytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                    }
                    _head = (_head + avail) % _ring.Length;
                    _count -= avail;
                    PlayedFrames += avail;
                    // An underrun still plays the avail frames it got; the rest of the chunk is
                    // zero-filled below.
                    if (avail < _chunkFrames) { Underruns++; silent = true; }
                }
            }
            // chunkBytes is reused, so everything past avail must be cleared; during priming avail
            // is 0 and the whole chunk becomes silence.
            for (var i = avail * 2; i < chunkBytes.Length; i++)
            {
                chunkBytes[i] = 0;                              // 不足分填静音
            }
            // Checked again after leaving the lock, so no write is submitted once Stop has begun.
            if (!_running)
            {
                return;
            }
            WriteOne(slot, chunkBytes);
        }
    }

    private void WriteOne(int slot, byte[] chunk)
    {
        var hdrPtr = _buffers[slot];
        var hdr = Marshal.PtrToStructure<WAVEHDR>(hdrPtr);
        // The chunk is always _chunkFrames×2 bytes, the size each data block was given in Start.
        Marshal.Copy(chunk, 0, hdr.lpData, chunk.Length);
        hdr.dwBufferLength = (uint)chunk.Length;
        // Clearing the done bit before submitting keeps TakeFreeBuffer from reusing this slot
        // until the driver sets the bit again.
        hdr.dwFlags &= ~WHDR_DONE;
        Marshal.StructureToPtr(hdr, hdrPtr, false);
        _bufferFree[slot] = false;
        var rcWrite = waveOutWrite(_waveOut, hdrPtr, Marshal.SizeOf<WAVEHDR>());
        if (_writes++ == 0)
        {
            NordeLixLog.D($"shareAudioPlayer: 首次写入返回 rc={rcWrite}(崩溃面包屑:这行之后崩 = 写/播阶段)");
        }
        if (rcWrite != 0)
        {
            WriteFailures++;
            // Logs the first three failures, then only every 500th.
            if (WriteFailures <= 3 || WriteFailures % 500 == 0) { NordeLixLog.D($"shareAudioPlayer: waveOutWrite 失败 rc={rcWrite}(第 {WriteFailures} 次)"); }
            // write rejected ⇒ do not busy-spin: mark the chunk done and idle briefly
            hdr.dwFlags |= WHDR_DONE;
            Marshal.StructureToPtr(hdr, hdrPtr, false);
            _bufferFree[slot] = true;
            Thread.Sleep(5);
        }
    }

    // ---- P/Invoke ----
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        /// <summary>
        /// Field order and widths must match the native WAVEFORMATEX, which Sequential layout
        /// preserves.
        /// </summary>
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        /// <summary>
        /// The pointer-sized fields make the layout follow the process bitness, as the native
        /// WAVEHDR does.
        /// </summary>
        public IntPtr lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    /// <summary>waveOutGetDevCaps 用，仅用于日志中的设备名。</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WAVEOUTCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        /// <summary>
        /// The native device name is a fixed 32-character buffer, marshalled here as a string.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }

    /// <summary>
    /// CharSet.Unicode binds this to the wide-character export, matching the Unicode WAVEOUTCAPS
    /// layout.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveOutGetDevCaps(int uDeviceID, ref WAVEOUTCAPS pwoc, int cbwoc);

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID,
        ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(IntPtr hWaveOut);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(IntPtr hWaveOut);
}
