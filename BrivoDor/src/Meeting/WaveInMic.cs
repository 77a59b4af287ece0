/*
 * Captures 16 kHz mono 16-bit PCM from a waveIn device and hands each filled buffer to a callback
 * on a background thread. Start opens the device in event mode and allocates and queues three
 * unmanaged 640-byte buffers. It then starts recording and launches CaptureLoop, which wakes when
 * the device signals _dataEvent. The loop copies every buffer marked done into a new array,
 * invokes the callback and requeues that buffer. Stop signals the loop and waits for it, and Close
 * then releases the device and all unmanaged memory; Dispose additionally frees both events.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BrivoDor.Meeting;

/// <summary>
/// WinMM waveIn 兼容麦克风采集（16 kHz mono s16le，无系统 AEC），
/// 用于 WASAPI 采集不可用的机器。
/// 默认使用 WAVE_MAPPER（设备 ID 0xFFFFFFFF）让系统按当前默认输入设备解析。
/// </summary>
internal sealed class WaveInMic : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Marshalled by hand with StructureToPtr and PtrToStructure. The nint fields keep the
    /// pointer-sized layout correct in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveInOpen(out nint hwi, uint deviceId, ref WAVEFORMATEX format,
        nint callback, nint instance, uint flags);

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

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int waveInGetErrorText(int code, StringBuilder text, int size);

    /// <summary>
    /// Three 20 ms buffers queued together give the device about 60 ms of room while CaptureLoop
    /// runs a callback.
    /// </summary>
    private const int BufferCount = 3;
    private const int FrameBytes = 640; // 20 ms @ 16 kHz mono s16le
    private const uint CallbackEvent = 0x0005_0000; // CALLBACK_EVENT
    internal const uint WaveMapper = 0xFFFF_FFFF; // WAVE_MAPPER：当前默认输入
    /// <summary>
    /// WHDR_DONE bit that the device sets in dwFlags once a buffer holds recorded data; CaptureLoop
    /// clears it before requeueing.
    /// </summary>
    private const uint WhdrDone = 1;

    /// <summary>
    /// AutoReset, because one signal may cover several finished buffers, which is why CaptureLoop
    /// scans every header on each wake-up.
    /// </summary>
    private readonly EventWaitHandle _dataEvent = new(false, EventResetMode.AutoReset);
    /// <summary>
    /// ManualReset, so a single Set from Stop keeps WaitAny returning index 1 until the loop exits.
    /// </summary>
    private readonly EventWaitHandle _stopEvent = new(false, EventResetMode.ManualReset);
    private readonly nint[] _headers = new nint[BufferCount];
    private readonly nint[] _data = new nint[BufferCount];
    private nint _hwi;
    private Thread? _thread;
    private volatile bool _stopping;
    private Action<byte[]>? _onFrame;
    private long _frames;

    public string LastError { get; private set; } = "";
    public long FramesDelivered => Interlocked.Read(ref _frames);

    public bool Start(Action<byte[]> onFrame, out string error, uint deviceId = WaveMapper)
    {
        error = "";
        _onFrame = onFrame;
        try
        {
            var format = Format;
            // With CALLBACK_EVENT the device signals the event's OS handle instead of calling into
            // managed code, and the instance argument goes unused.
            var rc = waveInOpen(out _hwi, deviceId, ref format, _dataEvent.SafeWaitHandle.DangerousGetHandle(), 0, CallbackEvent);
            if (rc != 0)
            {
                _hwi = 0;
                error = "waveInOpen 失败:" + ErrorText(rc);
                LastError = error;
                return false;
            }
            var hdrSize = Marshal.SizeOf<WAVEHDR>();
            for (var i = 0; i < BufferCount; i++)
            {
                // Headers and data live in unmanaged memory so their addresses stay fixed while
                // the device owns them. A failing step throws, and the catch then runs Close,
                // which frees whatever was allocated and closes the device.
                _data[i] = Marshal.AllocHGlobal(FrameBytes);
                var hdr = new WAVEHDR { lpData = _data[i], dwBufferLength = FrameBytes };
                _headers[i] = Marshal.AllocHGlobal(hdrSize);
                Marshal.StructureToPtr(hdr, _headers[i], false);
                rc = waveInPrepareHeader(_hwi, _headers[i], (uint)hdrSize);
                if (rc != 0) throw new InvalidOperationException("waveInPrepareHeader 失败:" + ErrorText(rc));
                rc = waveInAddBuffer(_hwi, _headers[i], (uint)hdrSize);
                if (rc != 0) throw new InvalidOperationException("waveInAddBuffer 失败:" + ErrorText(rc));
            }
            rc = waveInStart(_hwi);
            if (rc != 0) throw new InvalidOperationException("waveInStart 失败:" + ErrorText(rc));
            _stopping = false;
            _stopEvent.Reset();
            _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "meeting-mic-wavein" };
            _thread.Start();
            LastError = "";
            NordeLix.NordeLixLog.D("meeting audio: WinMM 兼容麦克风已启动(16kHz mono,无系统 AEC," + (deviceId == WaveMapper ? "默认设备)" : $"设备索引 {deviceId})"));
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            LastError = error;
            Close();
            return false;
        }
    }

    private void CaptureLoop()
    {
        var waits = new WaitHandle[] { _dataEvent, _stopEvent };
        var hdrSize = Marshal.SizeOf<WAVEHDR>();
        while (!_stopping)
        {
            int idx;
            // The 20 ms timeout lets the loop re-check _stopping even when neither event fires.
            // ObjectDisposedException means Dispose already freed the events.
            try { idx = WaitHandle.WaitAny(waits, 20); }
            catch (ObjectDisposedException) { break; }
            if (idx == 1) break; // 停止事件
            if (idx != 0) continue; // 超时或无数据事件
            for (var i = 0; i < BufferCount; i++)
            {
                if (_stopping) break;
                // Each header is re-read from unmanaged memory because the device writes dwFlags
                // and dwBytesRecorded there. Buffers without the done bit still belong to the
                // device and are skipped.
                var hdr = Marshal.PtrToStructure<WAVEHDR>(_headers[i]);
                if ((hdr.dwFlags & WhdrDone) == 0) continue;
                // Clamped so the copy never reads past the 640-byte allocation.
                var recorded = (int)Math.Min(hdr.dwBytesRecorded, (uint)FrameBytes);
                if (recorded > 0 && hdr.lpData != 0)
                {
                    // A fresh array for every frame lets the callback keep it. A callback
                    // exception is logged and capture continues.
                    var frame = new byte[recorded];
                    Marshal.Copy(hdr.lpData, frame, 0, recorded);
                    Interlocked.Increment(ref _frames);
                    try { _onFrame?.Invoke(frame); }
                    catch (Exception ex) { NordeLix.NordeLixLog.D("meeting audio: waveIn 帧处理失败 " + ex.Message); }
                }
                if (_stopping) break;
                // Clearing the count and done bit and writing the header back before
                // waveInAddBuffer returns the same memory to the device for the next 20 ms.
                hdr.dwBytesRecorded = 0;
                hdr.dwFlags &= ~WhdrDone;
                Marshal.StructureToPtr(hdr, _headers[i], false);
                waveInAddBuffer(_hwi, _headers[i], (uint)hdrSize);
            }
        }
    }

    public void Stop()
    {
        // A repeated call returns here. The first call sets the flag and wakes the loop through
        // _stopEvent, then waits up to 800 ms before Close frees the buffers the loop reads.
        if (_stopping) return;
        _stopping = true;
        try { _stopEvent.Set(); } catch (Exception) { }
        try { _thread?.Join(800); } catch (Exception) { }
        _thread = null;
        Close();
    }

    private void Close()
    {
        var hdrSize = Marshal.SizeOf<WAVEHDR>();
        if (_hwi != 0)
        {
            try { waveInStop(_hwi); } catch (Exception) { }
            try { waveInReset(_hwi); } catch (Exception) { }
            // Stop and Reset hand every queued buffer back, so headers can then be unprepared and
            // freed. The zero checks skip slots that a failed Start never allocated.
            for (var i = 0; i < BufferCount; i++)
            {
                if (_headers[i] != 0)
                {
                    try { waveInUnprepareHeader(_hwi, _headers[i], (uint)hdrSize); } catch (Exception) { }
                    Marshal.FreeHGlobal(_headers[i]);
                    _headers[i] = 0;
                }
                if (_data[i] != 0)
                {
                    Marshal.FreeHGlobal(_data[i]);
                    _data[i] = 0;
                }
            }
            try { waveInClose(_hwi); } catch (Exception) { }
            _hwi = 0;
        }
        _onFrame = null;
    }

    public void Dispose()
    {
        // Stop runs first so the loop is told to end before the events it waits on are disposed.
        try { Stop(); } catch (Exception) { }
        _dataEvent.Dispose();
        _stopEvent.Dispose();
    }

    /// <summary>
    /// Block align 2 is 1 channel × 16 bits, and 32000 bytes per second is 16000 samples × 2 bytes,
    /// which makes 640 bytes exactly 20 ms.
    /// </summary>
    private static WAVEFORMATEX Format => new()
    {
        wFormatTag = 1, // WAVE_FORMAT_PCM
        nChannels = 1,
        nSamplesPerSec = 16000,
        nAvgBytesPerSec = 32000,
        nBlockAlign = 2,
        wBitsPerSample = 16,
        cbSize = 0,
    };

    private static string ErrorText(int code)
    {
        var sb = new StringBuilder(256);
        try { waveInGetErrorText(code, sb, sb.Capacity); } catch (Exception) { }
        return sb.Length > 0 ? sb.ToString() : $"错误码 {code}";
    }
}
