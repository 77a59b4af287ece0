/*
 * Decodes one remote participant's H.264 video on a dedicated background thread and hands it to a
 * view as BGRA pixels. Push, called by the receiver, queues frames into a queue bounded at six and
 * evicts the oldest when full, marking a discontinuity; SetDescription swaps the avcC description
 * under a lock. The decode loop takes frames and rebuilds the decoder when the description changed
 * or frames were dropped. It converts length-prefixed data to start-code form, derives avcC from
 * in-band SPS/PPS when none arrived, and prepends parameter sets to keyframes before decoding and
 * colour conversion. The decoder and converter are touched only by that thread, and keyframe
 * requests go out at most once per second.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Threading;
using FFmpeg.AutoGen;
using NordeLix;
using static NordeLix.FfmpegCodec;

namespace BrivoDor.Meeting;

public sealed class MeetingRemoteStream : IDisposable
{
    private readonly NordeLix.ScreenShareView _view;
    private readonly Action _requestKeyframe;
    private readonly Action<string> _onError;
    /// <summary>
    /// Bounded so a slow decoder lags by at most six frames; TryAdd without a timeout fails at once
    /// when full, so Push evicts instead of blocking the network caller.
    /// </summary>
    private readonly BlockingCollection<Frame> _frames = new(new ConcurrentQueue<Frame>(), boundedCapacity: 6);
    private readonly Thread _thread;
    private readonly object _descriptionGate = new();
    /// <summary>
    /// Read and replaced only under _descriptionGate, since SetDescription runs on the caller's
    /// thread while the decode loop may store a derived description.
    /// </summary>
    private byte[] _avcC;
    /// <summary>
    /// Set when different description bytes arrive; the decode loop clears it and rebuilds the
    /// decoder before decoding its next frame.
    /// </summary>
    private bool _descriptionChanged;
    private volatile bool _disposed;
    /// <summary>
    /// Set by Push after evicting queued frames; the loop rebuilds the decoder so later frames wait
    /// for a keyframe instead of decoding against dropped references.
    /// </summary>
    private volatile bool _discontinuous;
    private int _decodedFrames;
    private long _receivedFrames;

    // 是否已用 SPS/PPS 重建描述:调试用,证明没靠 GetStreamInfo 也把视频跑通了。
    private bool _descriptionDerived;
    private AvcDecoderSession _decoder;
    private ColorConverter _converter;
    private int _converterWidth;
    private int _converterHeight;
    private AVPixelFormat _converterFormat = AVPixelFormat.AV_PIX_FMT_NONE;
    /// <summary>
    /// Environment.TickCount64 of the last keyframe request; it starts at zero, so the first
    /// request passes once the system has been up over a second.
    /// </summary>
    private long _lastKeyRequestTicks;
    private string _lastError;

    public MeetingRemoteStream(uint uid, string kind, NordeLix.ScreenShareView view, Action requestKeyframe, Action<string> onError = null)
    {
        Uid = uid;
        Kind = kind;
        _view = view;
        _requestKeyframe = requestKeyframe;
        _onError = onError;

        // The thread starts inside the constructor, so every field it reads is assigned above; as
        // a background thread it does not keep the process alive.
        _thread = new Thread(DecodeLoop)
        {
            IsBackground = true,
            Name = $"meeting-decode-{uid}-{kind}"
        };
        _thread.Start();
    }

    public uint Uid { get; }
    public string Kind { get; }
    public bool IsScreen => Kind == "screen";
    public (int Width, int Height) DecodedSize { get; private set; }

    /// <summary>
    /// Incremented only by the decode thread; Volatile.Read gives UI callers a current count.
    /// </summary>
    public int DecodedFrames => Volatile.Read(ref _decodedFrames);

    // 收到几帧这条流的视频包(SFU 转发成功与否见这里)。
    public long ReceivedFrames => Interlocked.Read(ref _receivedFrames);

    public bool DescriptionDerived => _descriptionDerived;

    // 供界面直接展示,不必再跳进另一个线程去取字段。
    public string DebugInfo =>
        $"recv={ReceivedFrames} decoded={DecodedFrames} " +
        $"size={DecodedSize.Width}x{DecodedSize.Height} derived={DescriptionDerived}";

    /// <summary>
    /// Identical bytes are ignored, so a repeated description does not force a decoder rebuild and
    /// keyframe request.
    /// </summary>
    public void SetDescription(byte[] description)
    {
        lock (_descriptionGate)
        {
            if (Same(description, _avcC))
            {
                return;
            }

            _avcC = description;
            _descriptionChanged = true;
        }
    }

    public void Push(byte[] avcc, bool keyframe, uint timestampMs)
    {
        if (_disposed || avcc == null || avcc.Length == 0)
        {
            return;
        }

        Interlocked.Increment(ref _receivedFrames);
        var frame = new Frame(avcc, keyframe, timestampMs);
        // Each try either adds the frame or evicts the oldest queued one; eight tries bound the
        // loop when other pushers race for the freed slot, and the frame is lost if all fail.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            try
            {
                if (_frames.TryAdd(frame))
                {
                    return;
                }
            }
            catch (InvalidOperationException)
            {
                // 已停止接收新帧,直接丢弃。
                return;
            }

            // 队列满说明画面已赶不上对话了(常见于拿回控制权时的关键帧突发):
            // 与其让旧画面越堆越久、越修越慢,不如丢掉积压、尽快追上最新一帧,
            // 并让发送端立刻发一个新的关键帧与描述。
            if (_frames.TryTake(out _))
            {
                _discontinuous = true;
            }
        }
    }

    /// <summary>
    /// The 200 ms take timeout lets the loop notice _disposed even when no frames arrive.
    /// </summary>
    private void DecodeLoop()
    {
        try
        {
            while (!_disposed)
            {
                Frame frame;
                try
                {
                    if (!_frames.TryTake(out frame, 200))
                    {
                        if (_frames.IsCompleted)
                        {
                            return;
                        }

                        continue;
                    }
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                if (_descriptionChanged)
                {
                    lock (_descriptionGate)
                    {
                        // Clearing _discontinuous here as well means one rebuild covers both a new
                        // description and dropped frames.
                        _descriptionChanged = false;
                        _discontinuous = false;
                    }

                    RebuildDecoder();
                }

                if (_discontinuous)
                {
                    _discontinuous = false;
                    RebuildDecoder();
                }

                byte[] description;
                // Snapshot under the lock so this turn uses one description even if SetDescription
                // replaces it meanwhile.
                lock (_descriptionGate)
                {
                    description = _avcC;
                }

                // Payloads already in start-code form pass through; others are treated as
                // length-prefixed and converted.
                var annexB = MeetingProtocol.LooksLikeAnnexB(frame.Avcc)
                    ? frame.Avcc
                    : MeetingProtocol.AvccToAnnexB(frame.Avcc);
                if (annexB.Length == 0)
                {
                    continue;
                }

                // A description shorter than eight bytes is treated as missing.
                if (description == null || description.Length < 8)
                {
                    // 发送端没把描述发回来时,从关键帧里带的 SPS/PPS 把它重建出来,
                    // 就不必再依赖对方的回复。
                    if (MeetingProtocol.TryExtractParameterSets(annexB, out var sps, out var pps))
                    {
                        var derived = MeetingProtocol.BuildAvcC(sps, pps);
                        if (derived != null)
                        {
                            lock (_descriptionGate)
                            {
                                _avcC = derived;
                                // The derived description must not trigger a rebuild, since
                                // decoding is about to start from this very keyframe.
                                _descriptionChanged = false;
                            }

                            _descriptionDerived = true;
                            description = derived;
                        }
                    }

                    if (description == null || description.Length < 8)
                    {
                        RequestKeyThrottled();
                        continue;
                    }
                }

                // Either the sender's flag or an IDR unit found in the payload counts as a
                // keyframe, so a missing flag still lets decoding start.
                if (frame.Keyframe || MeetingProtocol.ContainsIdrAccessUnit(frame.Avcc))
                {
                    // 关键帧前补上 SPS/PPS,解码器才能从这里起步。
                    var prefix = ParameterSetPrefix(description);
                    if (prefix.Length != 0)
                    {
                        // Example: a 22-byte prefix and a 900-byte frame give a 922-byte buffer
                        // with the parameter sets first.
                        var combined = new byte[prefix.Length + annexB.Length];
                        Buffer.BlockCopy(prefix, 0, combined, 0, prefix.Length);
                        Buffer.BlockCopy(annexB, 0, combined, prefix.Length, annexB.Length);
                        annexB = combined;
                    }
                }
                else if (_decoder == null)
                {
                    // 还没有解码器时非关键帧缺参考帧,丢掉并等下一个关键帧。
                    RequestKeyThrottled();
                    continue;
                }

                try
                {
                    // Only a keyframe can reach this with no decoder, because the branch above
                    // skips other frames until one arrives.
                    _decoder ??= new AvcDecoderSession();

                    var data = _decoder.Decode(annexB, out var width, out var height, out var format);
                    // A null result or a size of one pixel or less means no picture was produced,
                    // and it is not counted as decoded.
                    if (data == null || width <= 1 || height <= 1)
                    {
                        continue;
                    }

                    DecodedSize = (width, height);
                    Interlocked.Increment(ref _decodedFrames);
                    // Frames are counted before this check, so DecodedFrames can exceed the number
                    // actually drawn.
                    if (!_view.CanAcceptFrame)
                    {
                        // 画面还没画完就不去争输出缓冲。
                        continue;
                    }

                    // The converter is reused unless size or pixel format changed; RebuildDecoder
                    // resets the format to force a new one.
                    EnsureConverter(width, height, format);

                    // Four bytes per BGRA pixel: a 1280x720 frame rents 3,686,400 bytes, and the
                    // stride passed on is 1280*4 = 5120.
                    var pixels = _view.RentFrameBuffer(width * height * 4);
                    if (format == AVPixelFormat.AV_PIX_FMT_NV12)
                    {
                        // NV12:Y 平面 + 交错 UV。
                        _converter.ConvertNv12Into(data, width, width, pixels);
                    }
                    else
                    {
                        _converter.ConvertFromPlanarInto(data, width, width / 2, width / 2, pixels);
                    }
                    _view.PushBgraFrame(pixels, width, height, width * 4);
                    // Clearing the last message lets the same error be reported again after a good
                    // frame.
                    _lastError = null;
                }
                catch (Exception exception)
                {
                    // 一次坏帧(比如残缺的图像块)不应把后续帧一起带死:
                    // 重建解码器再继续;异常原文透出来,
                    // 远端看不到画面时界面上能看到真实原因。
                    RebuildDecoder();
                    // Only a message that differs from the previous one is reported, so a run of
                    // identical failures raises a single report.
                    if (_lastError != exception.Message)
                    {
                        _lastError = exception.Message;
                        _onError?.Invoke($"远端画面解码失败({exception.GetType().Name}):{exception.Message} {exception.StackTrace}");
                    }
                    RequestKeyThrottled();
                }
            }
        }
        finally
        {
            // Runs on the decode thread as it exits, releasing the decoder and converter that only
            // this thread uses.
            _decoder?.Dispose();
            _decoder = null;
            _converter?.Dispose();
            _converter = null;
        }
    }

    /// <summary>
    /// Dispose errors are swallowed so a broken decoder cannot stop recovery; the next keyframe
    /// creates a fresh decoder and converter.
    /// </summary>
    private void RebuildDecoder()
    {
        try
        {
            _decoder?.Dispose();
        }
        catch (Exception)
        {
        }

        _decoder = null;

        try
        {
            _converter?.Dispose();
        }
        catch (Exception)
        {
        }

        _converter = null;
        _converterFormat = AVPixelFormat.AV_PIX_FMT_NONE;
        RequestKeyThrottled();
    }

    private void EnsureConverter(int width, int height, AVPixelFormat format)
    {
        if (_converter != null && _converterWidth == width && _converterHeight == height && _converterFormat == format)
        {
            return;
        }

        _converter?.Dispose();
        _converter = new ColorConverter(width, height, format, width, height, AVPixelFormat.AV_PIX_FMT_BGRA);
        _converterWidth = width;
        _converterHeight = height;
        _converterFormat = format;
    }

    private void RequestKeyThrottled()
    {
        var now = Environment.TickCount64;
        // Example: requests at 5000 ms and 5600 ms; the second is 600 ms later and skipped, while
        // one at 6000 ms goes out.
        if (now - _lastKeyRequestTicks < 1000)
        {
            return;
        }

        _lastKeyRequestTicks = now;
        try
        {
            _requestKeyframe();
        }
        catch (Exception)
        {
            // 恢复失败时保持当前画面,下一帧继续尝试。
        }
    }

    /// <summary>
    /// Returns empty when either set is missing, and the keyframe is then decoded unprefixed.
    /// </summary>
    private static byte[] ParameterSetPrefix(byte[] avcC)
    {
        if (!MeetingProtocol.TryGetParameterSets(avcC, out var sps, out var pps) || sps == null || pps == null)
        {
            return Array.Empty<byte>();
        }

        // Each set gets a four-byte start code whose last byte is 1. Example: a 10-byte SPS and
        // 4-byte PPS give 22 bytes, with the PPS start code at offset 14 and the PPS at offset 18.
        var prefix = new byte[8 + sps.Length + pps.Length];
        prefix[3] = 1;
        Buffer.BlockCopy(sps, 0, prefix, 4, sps.Length);
        var offset = 4 + sps.Length;
        prefix[offset + 3] = 1;
        Buffer.BlockCopy(pps, 0, prefix, offset + 4, pps.Length);
        return prefix;
    }

    /// <summary>
    /// The reference check covers both-null and same-array cases; otherwise the arrays need equal
    /// lengths and equal bytes.
    /// </summary>
    private static bool Same(byte[] left, byte[] right)
    {
        if (left == right)
        {
            return true;
        }

        if (left == null || right == null || left.Length != right.Length)
        {
            return false;
        }

        return left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// Only signals shutdown and returns without waiting: the loop sees _disposed within its 200 ms
    /// wait and releases its resources in its finally block.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _frames.CompleteAdding();
        }
        catch (Exception)
        {
            // 已释放时忽略。
        }
    }

    /// <summary>
    /// Avcc holds the payload as received, which may already be in start-code form.
    /// </summary>
    private readonly record struct Frame(byte[] Avcc, bool Keyframe, uint TimestampMs);
}
