/*
 * Runs software echo cancellation by sending near-end capture and far-end playback PCM through a
 * libwebrtc APM instance reached over the LiveKit FFI client. Start creates the instance and
 * stores its handle. ProcessCapture and ProcessReverse then share one Process routine: it cuts
 * input into 10 ms blocks, keeps leftover bytes per stream, and passes each block's pinned address
 * to native code. Buffer and handle state changes under one lock, and a native error switches the
 * object off for good through Fail. Dispose clears the handle under the lock before releasing it,
 * so later Process calls return false.
 */
using System.Runtime.InteropServices;
using LiveKit.Proto;
using LiveKit.Rtc.Internal;
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// 软件回声消除：包装 libwebrtc 的 AudioProcessing（APM，AEC3）。
/// 机制：APM 收一路「近端采集」(ApmProcessStream，改写成 AEC 干净后的版本) 和一路「远端参考」
/// (ApmProcessReverseStream，喂进扬声器的声音，AEC 据此估算回声)。
/// </summary>
internal sealed class MeetingApm : IDisposable
{
    // AEC3 偏好 10ms 一块的整数倍（160 样本 @16kHz）。
    private const int ChunkMs = 10;

    /// <summary>
    /// Taken by Process and Dispose, so the pending tails and the handle change on one thread at a
    /// time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Native APM handle id from Start. Zero means none, which Dispose also uses to skip the
    /// release.
    /// </summary>
    private ulong _handle;
    private bool _available;
    /// <summary>
    /// Set only by Fail and never cleared, so one processing error keeps Available false for the
    /// rest of the object's life.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Count of 10 ms blocks handed to native code per stream, read through Interlocked for the
    /// closing log line.
    /// </summary>
    private long _captureChunks;
    private long _reverseChunks;
    private byte[] _capturePending = Array.Empty<byte>();   // 不足一块的采集尾巴
    private byte[] _reversePending = Array.Empty<byte>();   // 不足一块的参考尾巴

    /// <summary>
    /// False before Start succeeds, after Dispose, and after any processing error.
    /// </summary>
    public bool Available => _available && !_failed;

    public long CaptureChunks => Interlocked.Read(ref _captureChunks);

    public long ReverseChunks => Interlocked.Read(ref _reverseChunks);

    /// <summary>创建 APM 实例（AEC 开，NS/AGC/HPF 全关）。</summary>
    public bool Start()
    {
        // Only the exact value "1" skips creation; any other value, or none, leaves software AEC
        // on.
        if (string.Equals(Environment.GetEnvironmentVariable("NORDELIX_DISABLE_SW_AEC"), "1", StringComparison.Ordinal))
        {
            NordeLixLog.D("meeting audio: 软件 AEC 被 NORDELIX_DISABLE_SW_AEC=1 关闭");
            return false;
        }

        try
        {
            var resp = FfiClient.Instance.SendRequest(new FfiRequest
            {
                NewApm = new NewApmRequest
                {
                    EchoCancellerEnabled = true,
                    NoiseSuppressionEnabled = false,
                    GainControllerEnabled = false,
                    HighPassFilterEnabled = false,
                },
            });

            // A missing response or a handle id of 0 counts as failure and leaves Available false.
            var apm = resp.NewApm?.Apm;
            if (apm is null || apm.Handle.Id == 0)
            {
                NordeLixLog.D("meeting audio: 软件 AEC 初始化失败(FFI 未返回 APM),继续用系统 AEC");
                return false;
            }

            _handle = apm.Handle.Id;
            _available = true;
            NordeLixLog.D($"meeting audio: 软件 AEC 已启用(WebRTC APM AEC3 handle={_handle})");
            return true;
        }
        catch (Exception e)
        {
            NordeLixLog.D("meeting audio: 软件 AEC 初始化异常,继续用系统 AEC: " + e.Message);
            _available = false;
            return false;
        }
    }

    /// <summary>
    /// 处理一小块近端采集（原地改写 pcm）。
    /// 块大小按 10ms 拼接，不足一块的尾巴挂起到下次再处理。
    /// 返回 false 表示本次未处理（不可用/失败）。
    /// </summary>
    public bool ProcessCapture(byte[] pcm, int sampleRate)
        => Process(pcm, sampleRate, reverse: false);

    /// <summary>
    /// Feeds audio headed for the speaker as the echo reference. It uses the same block splitting
    /// and tail handling as ProcessCapture.
    /// </summary>
    public bool ProcessReverse(byte[] pcm, int sampleRate)
        => Process(pcm, sampleRate, reverse: true);

    private bool Process(byte[] pcm, int sampleRate, bool reverse)
    {
        // Bad input or an unusable instance returns false without touching pcm or the pending
        // tails.
        if (!Available || pcm is null || pcm.Length == 0 || sampleRate <= 0)
        {
            return false;
        }

        // Uses integer math. 16000 Hz gives 16*10*2 = 320 bytes per block and 48000 Hz gives 960;
        // below 100 Hz the result is 0 and the call is refused.
        var chunkBytes = sampleRate * ChunkMs / 1000 * 2; // 10ms, 16-bit mono
        if (chunkBytes <= 0)
        {
            return false;
        }

        try
        {
            lock (_gate)
            {
                // Checked again under the lock because Dispose, or a Fail on another thread, may
                // have run since the first check.
                if (!Available)
                {
                    return false;
                }

                // 要处理的总字节 = 挂起尾巴 + 本次新数据；按块数整取，余下挂起.
                var pending = reverse ? _reversePending : _capturePending;
                var total = pending.Length + pcm.Length;
                // Example: 100 pending bytes, 640 new bytes and 320-byte blocks give total 740 and
                // two blocks (640 bytes) processed, with 100 bytes left for next time.
                var chunkCount = total / chunkBytes;
                // With less than one block, the call returns true with pcm unchanged and all of
                // pcm appended to the tail.
                if (chunkCount == 0)
                {
                    // 不够一块：整块挂起，等下次数据来再处理.
                    var keep = new byte[pending.Length + pcm.Length];
                    Buffer.BlockCopy(pending, 0, keep, 0, pending.Length);
                    Buffer.BlockCopy(pcm, 0, keep, pending.Length, pcm.Length);
                    if (reverse)
                    {
                        _reversePending = keep;
                    }
                    else
                    {
                        _capturePending = keep;
                    }
                    return true;
                }

                var usedBytes = chunkCount * chunkBytes;
                // joined holds the old tail followed by the first usedBytes - pending.Length bytes
                // of pcm, which is 540 in the example above.
                var joined = new byte[usedBytes];
                Buffer.BlockCopy(pending, 0, joined, 0, pending.Length);
                Buffer.BlockCopy(pcm, 0, joined, pending.Length, usedBytes - pending.Length);

                var ffi = FfiClient.Instance;
                // Pinned so the addresses passed to native code stay fixed for every block in the
                // loop; the finally frees it even when a block fails.
                var gc = GCHandle.Alloc(joined, GCHandleType.Pinned);
                try
                {
                    for (var offset = 0; offset < usedBytes; offset += chunkBytes)
                    {
                        // Each request covers exactly chunkBytes from this offset, so native code
                        // sees one 10 ms mono block per call.
                        var dataPtr = (ulong)(gc.AddrOfPinnedObject() + offset);

                        if (reverse)
                        {
                            var rresp = ffi.SendRequest(new FfiRequest
                            {
                                ApmProcessReverseStream = new ApmProcessReverseStreamRequest
                                {
                                    ApmHandle = _handle,
                                    DataPtr = dataPtr,
                                    Size = (uint)chunkBytes,
                                    SampleRate = (uint)sampleRate,
                                    NumChannels = 1,
                                },
                            });
                            var rerr = rresp.ApmProcessReverseStream?.Error;
                            if (!string.IsNullOrEmpty(rerr))
                            {
                                // A native error disables the object and returns before the
                                // copy-back, so pcm keeps its input bytes and the pending tail is
                                // not updated.
                                return Fail("参考流", rerr);
                            }
                        }
                        else
                        {
                            // 近端：原地改写该块，AEC 后的样本回到同一位置.
                            var cresp = ffi.SendRequest(new FfiRequest
                            {
                                ApmProcessStream = new ApmProcessStreamRequest
                                {
                                    ApmHandle = _handle,
                                    DataPtr = dataPtr,
                                    Size = (uint)chunkBytes,
                                    SampleRate = (uint)sampleRate,
                                    NumChannels = 1,
                                },
                            });
                            var cerr = cresp.ApmProcessStream?.Error;
                            if (!string.IsNullOrEmpty(cerr))
                            {
                                return Fail("采集流", cerr);
                            }
                        }

                        if (reverse)
                        {
                            Interlocked.Increment(ref _reverseChunks);
                        }
                        else
                        {
                            Interlocked.Increment(ref _captureChunks);
                        }
                    }
                }
                finally
                {
                    gc.Free();
                }

                // 已处理的部分拷回原缓冲区开头，余下挂起.
                var headLen = usedBytes - pending.Length;
                Buffer.BlockCopy(joined, pending.Length, pcm, 0, headLen);
                var tail = new byte[pcm.Length - headLen];
                Buffer.BlockCopy(pcm, headLen, tail, 0, tail.Length);
                if (reverse)
                {
                    _reversePending = tail;
                }
                else
                {
                    _capturePending = tail;
                }
            }
            return true;
        }
        catch (Exception e)
        {
            // An exception from the FFI layer or the copies is handled like a native error and
            // turns software AEC off.
            Fail(reverse ? "参考流" : "采集流", e.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false so callers can return its result directly.
    /// </summary>
    private bool Fail(string which, string error)
    {
        _failed = true;
        NordeLixLog.D("meeting audio: 软件 AEC " + which + "处理失败,停用(继续用系统 AEC): " + error);
        return false;
    }

    public void Dispose()
    {
        // The handle is taken and zeroed under the lock, so a concurrent Process either finishes
        // first or sees Available false. The native release then happens outside the lock.
        ulong handle;
        lock (_gate)
        {
            handle = _handle;
            _handle = 0;
            _available = false;
            _capturePending = Array.Empty<byte>();
            _reversePending = Array.Empty<byte>();
        }

        if (handle == 0)
        {
            return;
        }

        try
        {
            // 通过反射调用 FfiHandle.ReleaseHandle，释放 rust 侧的 APM 实例.
            var apm = FfiHandle.FromId(handle);
            // If no method by that name exists, ?.Invoke does nothing and no error is logged.
            typeof(FfiHandle)
                .GetMethod("ReleaseHandle", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.Invoke(apm, null);
        }
        catch (Exception e)
        {
            NordeLixLog.D("meeting audio: 软件 AEC 句柄释放失败 " + e.Message);
        }

        // The counters are never reset, so these totals cover every block processed since
        // construction.
        NordeLixLog.D($"meeting audio: 软件 AEC 结束(capture={CaptureChunks} chunks/reverse={ReverseChunks} chunks)");
    }
}
