/*
 * Wraps FFmpeg through FFmpeg.AutoGen for three jobs. The sender side encodes tightly packed I420
 * arrays into HEVC packet bytes. The receiver side decodes Annex-B access units from HEVC or AVC
 * into packed YUV420P or NV12 buffers. A swscale converter repacks decoded frames into a display
 * format. A probe forces the native libraries to load and reports which expected DLLs are absent.
 * Each session owns its native objects, serialises calls on a private lock and frees everything
 * once in Dispose. One hardware failure turns hardware decoding off for every later session in the
 * process.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using AVPixelFormat = FFmpeg.AutoGen.AVPixelFormat;

namespace NordeLix;

/// <summary>
/// FFmpeg(FFmpeg.AutoGen)封装:HEVC 编码(发送端)+ HEVC/AVC 解码(接收端,默认软解,
/// D3D11VA 硬件解码需通过环境变量显式开启)+ 颜色空间转换(供显示)。
/// </summary>
public static class FfmpegCodec
{
    /// <summary>AVPacket.flags 中的关键帧标志(AV_PKT_FLAG_KEY)。</summary>
    private const int AvPktFlagKey = 1;

    /// <summary>FFmpeg原生库缺失时统一的提示文案。</summary>
    public const string NativeLibraryHint = "缺少视频编解码组件(FFmpeg 原生库未随程序部署):投屏画面不可用,请安装完整安装包";

    /// <summary>
    /// Expected native DLL names. They are consulted only after loading fails, to report which of
    /// them are absent from AppContext.BaseDirectory.
    /// </summary>
    private static readonly string[] NativeLibraryNames =
    {
        "avcodec-61.dll", "avformat-61.dll", "avutil-59.dll",
        "swscale-8.dll", "swresample-5.dll",
        "avfilter-10.dll", "avdevice-61.dll", "postproc-58.dll"
    };

    /// <summary>探测FFmpeg原生库可用性:返回null=可用,否则返回禁用原因。
    /// 加载失败时附上程序目录下实际缺了哪些 DLL。</summary>
    public static string? DescribeNativeLibraryProblem()
    {
        // Any exception, including a failure to load the native libraries on the first FFmpeg
        // call, becomes a message here instead of propagating.
        try
        {
            unsafe
            {
                // Looking up the HEVC decoder forces the native libraries to load. A null result
                // therefore means the libraries loaded but lack that decoder.
                return ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_HEVC) != null
                    ? null
                    : $"{NativeLibraryHint}(原生库在位,但 HEVC 解码器不可用)";
            }
        }
        catch (System.Exception ex)
        {
            var missing = NativeLibraryNames
                .Where(n => !File.Exists(Path.Combine(AppContext.BaseDirectory, n)))
                .ToList();
            // When every listed file exists, the exception message is used as the detail instead.
            var detail = missing.Count > 0
                ? $"缺少 {string.Join("、", missing)}"
                : ex.Message;
            return $"{NativeLibraryHint}({detail};程序目录:{AppContext.BaseDirectory})";
        }
    }

    /// <summary>检查解码库是否可用(不可用则抛带原因的异常)。</summary>
    public static void Probe()
    {
        // Throwing form of DescribeNativeLibraryProblem: a null description passes, and any text
        // becomes the exception message.
        var problem = DescribeNativeLibraryProblem();
        if (problem is not null)
            throw new System.InvalidOperationException(problem);
    }

    /// <summary>
    /// FFmpeg(av_*/avcodec_*/sws_*)返回的错误码校验扩展:负值(AVERROR)视为失败。
    /// 集中在一处,免得各调用点重复写 `if (ret < 0) throw ...`。
    /// </summary>
    internal static void ThrowExceptionIfError(this int ret)
    {
        // FFmpeg reports errors as negative AVERROR codes. Zero and positive results, such as byte
        // counts, pass through.
        if (ret < 0)
            throw new System.InvalidOperationException($"FFmpeg 调用失败(ret={ret})");
    }

    /// <summary>
    /// Opens a freshly allocated codec context for a session constructor. On failure the context is
    /// freed before the error is thrown, since the constructor never returns a session that could
    /// free it in Dispose.
    /// </summary>
    private static unsafe void OpenOrFree(AVCodecContext* ctx, AVCodec* codec)
    {
        var ret = ffmpeg.avcodec_open2(ctx, codec, null);
        if (ret >= 0) return;
        ffmpeg.avcodec_free_context(&ctx);
        ret.ThrowExceptionIfError();
    }

    #region HEVC encoder (sender side)

    /// <summary>
    /// Owns one opened HEVC encoder context plus a reusable frame and packet, all sized for a fixed
    /// width and height. Every Encode and Dispose runs under _lock, so the native objects cannot be
    /// freed in the middle of an encode.
    /// </summary>
    public sealed class HevcEncoderSession : System.IDisposable
    {
        private readonly unsafe AVCodecContext* _ctx;
        private readonly unsafe AVFrame* _frame;
        private readonly unsafe AVPacket* _packet;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// Timestamp counter in time_base units of 1/frameRate, so the n-th submitted frame gets
        /// pts n.
        /// </summary>
        private long _pts;
        private bool _disposed;
        private readonly object _lock = new();

        public unsafe HevcEncoderSession(int width, int height, int frameRate, long bitrate)
        {
            _width = width;
            _height = height;
            var codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_HEVC);
            // The encoder is looked up by codec ID, so whichever HEVC encoder the loaded FFmpeg
            // build registers is used.
            if (codec == null)
                throw new System.InvalidOperationException("libx265 编码器不可用(FFmpeg 需为 gpl 构建,含 libx265)");

            _ctx = ffmpeg.avcodec_alloc_context3(codec);
            _ctx->width = width;
            _ctx->height = height;
            _ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            // With time_base 1/frameRate, each pts step is one frame; at 30 fps, pts 60 falls two
            // seconds in.
            _ctx->time_base = new AVRational { num = 1, den = frameRate };
            _ctx->framerate = new AVRational { num = frameRate, den = 1 };
            // Keyframe interval of two seconds' worth of frames, e.g. 60 at 30 fps.
            _ctx->gop_size = frameRate * 2;
            // With no B-frames, packets come out in input order and no frame waits for a later one
            // to be encoded.
            _ctx->max_b_frames = 0;
            _ctx->bit_rate = bitrate;
            // Encoder-private options go on priv_data and must be set before avcodec_open2 to take
            // effect.
            ffmpeg.av_opt_set(_ctx->priv_data, "preset", "ultrafast", 0);
            ffmpeg.av_opt_set(_ctx->priv_data, "tune", "zerolatency", 0);

            OpenOrFree(_ctx, codec);

            _frame = ffmpeg.av_frame_alloc();
            _frame->width = width;
            _frame->height = height;
            _frame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
            // Allocates the three plane buffers with 32-byte alignment, so linesize can exceed
            // width and CopyPlaneToFrame may have to copy row by row.
            ffmpeg.av_frame_get_buffer(_frame, 32).ThrowExceptionIfError();

            _packet = ffmpeg.av_packet_alloc();
            NordeLixLog.D($"ffmpeg: HEVC 编码器就绪 {width}x{height}@{frameRate}fps bitrate={bitrate}");
        }

        /// <summary>编码一帧 YUV420P(紧凑 I420 数组),返回 HEVC packet 字节;
        /// 编码器暂无输出时返回 null。线程安全(锁)。</summary>
        public unsafe byte[]? Encode(byte[] yuv420p, out bool isKey)
        {
            isKey = false;
            lock (_lock)
            {
                if (_disposed) return null;
                // Input is I420: the Y plane, then U, then V at half width and half height. For
                // 1280x720 that is 921600 + 230400 + 230400 = 1382400 bytes. A shorter array
                // yields null rather than an exception.
                var ySize = _width * _height;
                var uSize = (_width / 2) * (_height / 2);
                if (yuv420p.Length < ySize + uSize * 2) return null;

                CopyPlaneToFrame(yuv420p, 0, _width, _height, _frame->data[0], _frame->linesize[0]);
                CopyPlaneToFrame(yuv420p, ySize, _width / 2, _height / 2, _frame->data[1], _frame->linesize[1]);
                CopyPlaneToFrame(yuv420p, ySize + uSize, _width / 2, _height / 2, _frame->data[2], _frame->linesize[2]);

                // pts advances for every submitted frame, including frames whose packet has not
                // come out yet.
                _frame->pts = _pts++;
                ffmpeg.avcodec_send_frame(_ctx, _frame).ThrowExceptionIfError();

                ffmpeg.av_packet_unref(_packet);
                // At most one packet is drained per call. EAGAIN means the encoder needs more
                // input first, so the result is null with isKey false.
                var recv = ffmpeg.avcodec_receive_packet(_ctx, _packet);
                if (recv == ffmpeg.AVERROR(ffmpeg.EAGAIN)) return null;
                recv.ThrowExceptionIfError();

                isKey = (_packet->flags & AvPktFlagKey) != 0;
                var bytes = new byte[_packet->size];
                // The packet is copied into a managed array and then unreferenced, so the returned
                // bytes stay valid across later Encode calls.
                Marshal.Copy((nint)_packet->data, bytes, 0, _packet->size);
                ffmpeg.av_packet_unref(_packet);
                return bytes;
            }
        }

        /// <summary>
        /// Copies a tight source plane into a strided frame plane. Matching strides allow one block
        /// copy; otherwise each row copies width bytes and leaves the destination row padding
        /// untouched.
        /// </summary>
        private static unsafe void CopyPlaneToFrame(byte[] src, int srcOffset, int width, int height,
            byte* dst, int dstStride)
        {
            if (dstStride <= 0 || dstStride == width)
            {
                Marshal.Copy(src, srcOffset, (nint)dst, width * height);
                return;
            }
            fixed (byte* srcPtr = src)
            {
                for (var row = 0; row < height; row++)
                {
                    // Source rows are width bytes apart and destination rows dstStride apart. The
                    // long cast keeps the destination offset from overflowing int.
                    System.Buffer.MemoryCopy(
                        srcPtr + srcOffset + (row * width),
                        dst + ((long)row * dstStride),
                        width, width);
                }
            }
        }

        /// <summary>
        /// The _disposed flag makes a second Dispose a no-op and makes later Encode calls return
        /// null.
        /// </summary>
        public unsafe void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                // The av_*_free functions take the address of a pointer, which readonly fields
                // cannot supply, so local copies are passed.
                var packet = _packet;
                var frame = _frame;
                var ctx = _ctx;
                ffmpeg.av_packet_free(&packet);
                ffmpeg.av_frame_free(&frame);
                ffmpeg.avcodec_free_context(&ctx);
            }
        }
    }

    #endregion

    #region HEVC/AVC decoder (receiver side)

    /// <summary>
    /// Owns a decoder context, an output frame, a second frame for hardware readback and a packet,
    /// all reused across Decode calls under _lock. The packed output array _yuvBuf is also reused,
    /// so a returned array is overwritten by the next Decode on the same session.
    /// </summary>
    public class HevcDecoderSession : System.IDisposable
    {
        private readonly object _lock = new();
        private readonly unsafe AVCodecContext* _ctx;
        private readonly unsafe AVFrame* _frame;
        private readonly unsafe AVFrame* _swFrame;
        private readonly unsafe AVPacket* _packet;
        private bool _disposed;
        /// <summary>
        /// Set when a D3D11VA device was attached to this context, and cleared when a readback
        /// fails.
        /// </summary>
        private bool _hwActive;
        private byte[] _yuvBuf = Array.Empty<byte>();
        /// <summary>
        /// Static and volatile: a failure in any session stops hardware attempts in every session
        /// constructed afterwards.
        /// </summary>
        private static volatile bool _hwDisabled;

        public bool HardwareActive => _hwActive;

        /// <summary>D3D11VA 默认关闭;环境变量 NORDELIX_HW_DECODE 设为 1/true/TRUE/yes/on
        /// 时显式开启(诊断用)。</summary>
        private static bool ReadHwOptIn()
        {
            var v = System.Environment.GetEnvironmentVariable("NORDELIX_HW_DECODE");
            // Matching is exact, so values such as True or ON do not opt in.
            return v == "1" || v == "true" || v == "TRUE" || v == "yes" || v == "on";
        }

        /// <summary>
        /// Opts in and clears the process-wide failure flag. The choice is made in the constructor,
        /// so only sessions created afterwards are affected.
        /// </summary>
        public static void ForceHardwareForTesting()
        {
            _hwOptIn = true;
            _hwDisabled = false;
            LastHwStatus = "自检强制启用";
        }

        public static void ForceSoftwareForTesting()
        {
            // Sets the failure flag, which makes later constructors skip TryEnableHardware
            // whatever the opt-in says.
            _hwDisabled = true;
            LastHwStatus = "自检强制关闭";
        }

        /// <summary>
        /// The public constructor decodes HEVC; AvcDecoderSession reuses all of this logic with the
        /// H264 decoder.
        /// </summary>
        public HevcDecoderSession() : this(AVCodecID.AV_CODEC_ID_HEVC) { }

        protected unsafe HevcDecoderSession(AVCodecID codecId)
        {
            var codec = ffmpeg.avcodec_find_decoder(codecId);
            if (codec == null)
                throw new System.InvalidOperationException($"解码器 {codecId} 不可用");
            _ctx = ffmpeg.avcodec_alloc_context3(codec);
            // 硬件解码默认关闭:仅在显式开启且本进程尚未失败过时尝试 D3D11VA,
            // 失败则置 _hwDisabled,后续会话不再尝试。
            if (_hwOptIn && !_hwDisabled)
                TryEnableHardware();
            // Opening comes after the optional device is attached, because hw_device_ctx has to be
            // on the context before avcodec_open2.
            OpenOrFree(_ctx, codec);
            _frame = ffmpeg.av_frame_alloc();
            _swFrame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();
        }

        /// <summary>
        /// Read from the environment once, during type initialisation. After that, only
        /// ForceHardwareForTesting changes it.
        /// </summary>
        private static bool _hwOptIn = ReadHwOptIn();
        /// <summary>硬件路径最近一次尝试的结果(初始为"未尝试")。</summary>
        public static string LastHwStatus { get; private set; } = "未尝试";

        private unsafe void TryEnableHardware()
        {
            AVBufferRef* hwDeviceRef = null;
            // Creates a D3D11VA device on the default adapter, with no device name and no options.
            var ret = ffmpeg.av_hwdevice_ctx_create(
                &hwDeviceRef, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
                null, null, 0);
            // On failure the whole process stops trying hardware, and this session carries on as a
            // software decoder.
            if (ret < 0 || hwDeviceRef == null)
            {
                _hwDisabled = true;
                LastHwStatus = $"av_hwdevice_ctx_create(D3D11VA) 失败 ret={ret},回落软解";
                return;
            }
            // 在 avcodec_open2 之前挂上硬件设备;引用的所有权交给解码器上下文。
            _ctx->hw_device_ctx = hwDeviceRef;
            // This flag only means the device was attached. Decode still handles frames that
            // arrive in a software format.
            _hwActive = true;
            LastHwStatus = "D3D11VA 已启用";
        }

        /// <summary>解码一个完整 AU(Annex-B 字节)。
        /// 返回紧凑 YUV420P 或 NV12 缓冲与帧尺寸/格式;无输出帧时返回 null。</summary>
        public unsafe byte[]? Decode(byte[] annexB, out int width, out int height, out AVPixelFormat format)
        {
            width = 0;
            height = 0;
            format = AVPixelFormat.AV_PIX_FMT_NONE;
            lock (_lock)
            {
                if (_disposed) return null;
                // Drops the previous packet's buffer before allocating a new one of exactly the
                // input length.
                ffmpeg.av_packet_unref(_packet);
                if (ffmpeg.av_new_packet(_packet, annexB.Length) < 0)
                {
                    ffmpeg.av_packet_unref(_packet);
                    return null;
                }
                // Copies the whole access unit. av_new_packet also zero-fills the padding area
                // after the data.
                Marshal.Copy(annexB, 0, (nint)_packet->data, annexB.Length);
                ffmpeg.avcodec_send_packet(_ctx, _packet);
                // At most one frame is taken per input. EAGAIN and EOF mean no picture is ready,
                // and any other negative code is likewise returned as null instead of thrown.
                var recv = ffmpeg.avcodec_receive_frame(_ctx, _frame);
                if (recv == ffmpeg.AVERROR(ffmpeg.EAGAIN) || recv == ffmpeg.AVERROR_EOF)
                {
                    ffmpeg.av_frame_unref(_frame);
                    return null;
                }
                if (recv < 0)
                {
                    ffmpeg.av_frame_unref(_frame);
                    return null;
                }

                // Dimensions come from each decoded frame, so they can change between calls.
                width = _frame->width;
                height = _frame->height;
                var frameFormat = (AVPixelFormat)_frame->format;
                var src = _frame;
                // AV_PIX_FMT_D3D11 marks a frame whose pixels live in GPU memory and cannot be
                // read through data[].
                if (frameFormat == AVPixelFormat.AV_PIX_FMT_D3D11)
                {
                    // 硬件帧,先回读到系统内存。_swFrame 跨帧复用:上一轮已有缓冲且分辨率
                    // 未变时直接回读,否则先 unref。
                    bool reuseSw = _swFrame->buf[0] != null
                                   && _swFrame->width == _frame->width
                                   && _swFrame->height == _frame->height;
                    // When the size changed, _swFrame is released first so the transfer allocates
                    // buffers of the new size instead of writing into the old ones.
                    if (!reuseSw)
                        ffmpeg.av_frame_unref(_swFrame);
                    var transferRet = ffmpeg.av_hwframe_transfer_data(_swFrame, _frame, 0);
                    // Only the reuse path gets a second attempt. A fresh allocation that fails
                    // goes straight to the failure branch.
                    if (transferRet < 0 && reuseSw)
                    {
                        // 复用失败时 unref 后重试一次
                        ffmpeg.av_frame_unref(_swFrame);
                        transferRet = ffmpeg.av_hwframe_transfer_data(_swFrame, _frame, 0);
                    }
                    // A failed readback clears this session's hardware flag, disables hardware for
                    // later sessions and drops the frame.
                    if (transferRet < 0)
                    {
                        LastHwStatus = $"av_hwframe_transfer_data 失败 ret={transferRet},本进程后续改软解";
                        _hwDisabled = true;
                        _hwActive = false;
                        ffmpeg.av_frame_unref(_frame);
                        return null;
                    }
                    src = _swFrame;   // 回读到系统内存后走软件路径
                }

                var swFmt = (AVPixelFormat)src->format;
                var ySize = width * height;
                // 每个平面按底层缓冲的实际可读字节数(PlaneBytes)校验,避免越界读。
                var p0 = PlaneBytes(src, 0, width, height);
                var p1 = PlaneBytes(src, 1, width, height);
                var p2 = PlaneBytes(src, 2, width, height);
                bool planesOk = true;
                // Planar 4:2:0 is packed as Y, then U, then V, each chroma plane at half width and
                // half height. Integer division rounds odd sizes down, e.g. 1921x1081 gives
                // 960x540 chroma.
                if (swFmt == AVPixelFormat.AV_PIX_FMT_YUV420P || swFmt == AVPixelFormat.AV_PIX_FMT_YUVJ420P)
                {
                    var u = (width / 2) * (height / 2);
                    // The buffer only grows, so it can be longer than the frame. Callers must rely
                    // on width, height and format for the data extent.
                    if (_yuvBuf.Length < ySize + u * 2) _yuvBuf = new byte[ySize + u * 2];
                    planesOk &= CopyPlaneFromFrame(src->data[0], src->linesize[0], width, height, _yuvBuf, 0, p0);
                    planesOk &= CopyPlaneFromFrame(src->data[1], src->linesize[1], width / 2, height / 2, _yuvBuf, ySize, p1);
                    planesOk &= CopyPlaneFromFrame(src->data[2], src->linesize[2], width / 2, height / 2, _yuvBuf, ySize + u, p2);
                }
                else if (swFmt == AVPixelFormat.AV_PIX_FMT_NV12)
                {
                    // NV12 has one interleaved UV plane of full width in bytes and half height, so
                    // the total is 1.5 times the luma size; 1920x1080 needs 3110400 bytes.
                    var need = ySize + ySize / 2;
                    if (_yuvBuf.Length < need) _yuvBuf = new byte[need];
                    planesOk &= CopyPlaneFromFrame(src->data[0], src->linesize[0], width, height, _yuvBuf, 0, p0);
                    planesOk &= CopyPlaneFromFrame(src->data[1], src->linesize[1], width, height / 2, _yuvBuf, ySize, p1);
                }
                else
                {
                    // Any other format, such as a 10-bit or 4:4:4 output, is reported as no frame.
                    // Both frames are released so nothing stays held until the next call.
                    if (src == _swFrame) ffmpeg.av_frame_unref(_swFrame);
                    ffmpeg.av_frame_unref(_frame);
                    return null;
                }
                // The decoder frame is released before validation, while _swFrame keeps its buffer
                // so the next readback of the same size can reuse it.
                ffmpeg.av_frame_unref(_frame);
                // On failure _yuvBuf may already be partly overwritten, but null is returned so no
                // caller sees it.
                if (!planesOk)
                {
                    // 平面缓冲小于帧尺寸——丢弃该帧,等待关键帧重建。
                    LastHwStatus = $"平面缓冲小于帧尺寸,丢弃该帧(w={width} h={height} p0={p0} p1={p1} p2={p2})";
                    NordeLixLog.D("receiver: " + LastHwStatus + " ⇒ 丢弃该帧,等关键帧重建(不再越界读)");
                    return null;
                }
                format = swFmt;
                return _yuvBuf;
            }
        }

        /// <summary>平面可读字节数:从平面起始地址到 buf[0] 缓冲末尾;无法由缓冲得出时
        /// 回落为 stride×行数(stride 无效时用 width),色度平面按 height/2 行计。</summary>
        private static unsafe long PlaneBytes(AVFrame* f, int plane, int width, int height)
        {
            var ptr = plane switch { 0 => f->data[0], 1 => f->data[1], 2 => f->data[2], _ => null };
            if (ptr == null) return 0;
            var buf = f->buf[0];
            if (buf != null && buf->data != (byte*)0 && buf->size > 0)
            {
                // rem counts bytes from the plane start to the end of buf[0]. For example, a
                // 3110400-byte buffer whose plane 1 starts 2073600 bytes in gives 1036800. A plane
                // outside buf[0] gives rem <= 0 and falls through to the stride estimate.
                var rem = (long)buf->data + (long)buf->size - (long)ptr;
                if (rem > 0) return rem;
            }
            var stride = plane switch { 0 => f->linesize[0], 1 => f->linesize[1], 2 => f->linesize[2], _ => 0 };
            // The fallback assumes 4:2:0, counting height/2 rows for each chroma plane.
            var lines = plane == 0 ? height : height / 2;  // C 平面 420 下 height/2
            if (stride <= 0)
                return (long)width * lines;
            return (long)stride * lines;
        }

        /// <summary>把帧平面拷进紧凑 dst,绝不越界读 src:每行只读 width 字节。planeBytes 是
        /// PlaneBytes 算的平面可读上限;源或目标容量不足时返回 false(调用方丢帧)。</summary>
        private static unsafe bool CopyPlaneFromFrame(byte* src, int srcStride,
            int width, int height, byte[] dst, int dstOffset, long planeBytes)
        {
            // A null plane or a non-positive size reports failure, and the caller drops the frame.
            if (src == null || width <= 0 || height <= 0) return false;
            if (srcStride <= 0 || srcStride == width)
            {
                // 紧凑源(stride 等于宽度或未上报):整块拷贝
                var total = (long)width * height;
                if (planeBytes < total) return false;
                if (dstOffset + total > dst.Length) return false;
                Marshal.Copy((nint)src, dst, dstOffset, (int)total);
                return true;
            }
            // stride > width:逐行拷,每行只读 width 字节,跳过 stride 尾部
            if ((long)(height - 1) * srcStride + width > planeBytes) return false;
            // The destination is tightly packed: height rows of width bytes starting at dstOffset.
            if (dstOffset + (long)(height - 1) * width + width > dst.Length) return false;
            fixed (byte* dstPtr = dst)
            {
                for (var row = 0; row < height; row++)
                {
                    System.Buffer.MemoryCopy(
                        src + ((long)row * srcStride),
                        dstPtr + dstOffset + ((long)row * width),
                        width, width);
                }
            }
            return true;
        }

        /// <summary>
        /// Frees the packet, both frames and the context under the lock. Freeing the context also
        /// releases its reference to any attached hardware device.
        /// </summary>
        public unsafe void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                var packet = _packet; var frame = _frame; var swFrame = _swFrame; var ctx = _ctx;
                ffmpeg.av_packet_free(&packet);
                ffmpeg.av_frame_free(&frame);
                ffmpeg.av_frame_free(&swFrame);
                ffmpeg.avcodec_free_context(&ctx);
            }
        }
    }

    public sealed class AvcDecoderSession : HevcDecoderSession
    {
        public AvcDecoderSession() : base(AVCodecID.AV_CODEC_ID_H264)
        {
        }
    }

    #endregion

    #region Color conversion (display packing)

    /// <summary>
    /// 源像素格式 → 目标显示格式的 SWS 转换器,内部复用目标缓冲;
    /// 调用方拿到的是目标缓冲的紧凑副本。
    /// </summary>
    public sealed class ColorConverter : System.IDisposable
    {
        private readonly unsafe SwsContext* _ctx;
        private readonly int _srcW;
        private readonly int _srcH;
        private readonly int _dstW;
        private readonly int _dstH;
        private readonly AVPixelFormat _srcFmt;
        private readonly AVPixelFormat _dstFmt;
        /// <summary>
        /// Plane pointers and strides inside the single unmanaged _dstBuffer. They are filled with
        /// alignment 1, so the planes are contiguous and copy out as one packed block.
        /// </summary>
        private byte_ptrArray4 _dstData;
        private int_array4 _dstLinesize;
        private nint _dstBuffer;
        private int _dstBufferSize;

        public int SrcWidth => _srcW;
        public int SrcHeight => _srcH;

        public unsafe ColorConverter(int srcW, int srcH, AVPixelFormat srcFmt,
            int dstW, int dstH, AVPixelFormat dstFmt)
        {
            _srcW = srcW;
            _srcH = srcH;
            _dstW = dstW;
            _dstH = dstH;
            _srcFmt = srcFmt;
            _dstFmt = dstFmt;
            // The context fixes the source and destination sizes and formats, so any change needs
            // a new converter. Differing sizes are scaled with fast bilinear filtering.
            _ctx = ffmpeg.sws_getContext(srcW, srcH, srcFmt, dstW, dstH, dstFmt,
                ffmpeg.SWS_FAST_BILINEAR, null, null, null);
            if (_ctx == null)
                throw new System.InvalidOperationException("swscale 上下文创建失败");
            AllocateDst();
        }

        private unsafe void AllocateDst()
        {
            // With alignment 1 this is the packed size, e.g. 8294400 bytes for BGRA at 1920x1080.
            var size = ffmpeg.av_image_get_buffer_size(_dstFmt, _dstW, _dstH, 1);
            if (_dstBuffer != IntPtr.Zero) Marshal.FreeHGlobal(_dstBuffer);
            _dstBuffer = Marshal.AllocHGlobal(size);
            _dstBufferSize = size;
            _dstData = new byte_ptrArray4();
            _dstLinesize = new int_array4();
            ffmpeg.av_image_fill_arrays(ref _dstData, ref _dstLinesize, (byte*)_dstBuffer,
                _dstFmt, _dstW, _dstH, 1);
        }

        /// <summary>把单平面源帧(stride 由调用方决定)转换成目标格式,返回目标缓冲的
        /// 紧凑拷贝。</summary>
        public unsafe byte[] ConvertFromPacked(byte[] src, int srcStride)
        {
            // fixed pins the managed array so the native scaler can read it. The pointers are
            // valid only inside this block.
            fixed (byte* p = src)
            {
                var srcSlice = new[] { p, null, null, null };
                var srcStrides = new[] { srcStride, 0, 0, 0 };
                return ConvertCore(srcSlice, srcStrides, srcStride);
            }
        }

        /// <summary>平面源转换:紧凑排列的 Y/U/V 三个平面(按各自 stride)转成目标格式。</summary>
        public unsafe byte[] ConvertFromPlanar(byte[] src, int strideY, int strideU, int strideV)
        {
            // Plane offsets assume tight planes of _srcW*_srcH luma and quarter-size chroma. This
            // matches the YUV420P layout Decode returns when its width and height equal the source
            // size.
            var ySize = _srcW * _srcH;
            var uSize = (_srcW / 2) * (_srcH / 2);
            fixed (byte* p = src)
            {
                var srcSlice = new[] { p, p + ySize, p + ySize + uSize, null };
                var srcStrides = new[] { strideY, strideU, strideV, 0 };
                return ConvertCore(srcSlice, srcStrides, strideY);
            }
        }

        /// <summary>把单平面源帧(stride 由调用方决定)转换到调用方提供的 dst 缓冲(可长期复用,
        /// 免去每帧分配)。dst.Length 小于目标缓冲大小时抛异常。</summary>
        public unsafe void ConvertFromPackedInto(byte[] src, int srcStride, byte[] dst)
        {
            fixed (byte* p = src)
            {
                var srcSlice = new[] { p, null, null, null };
                var srcStrides = new[] { srcStride, 0, 0, 0 };
                ConvertInto(srcSlice, srcStrides, dst);
            }
        }

        /// <summary>平面源转换:紧凑排列的 Y/U/V 三个平面(按各自 stride)转成目标格式至 dst。</summary>
        public unsafe void ConvertFromPlanarInto(byte[] src, int strideY, int strideU, int strideV, byte[] dst)
        {
            var ySize = _srcW * _srcH;
            var uSize = (_srcW / 2) * (_srcH / 2);
            fixed (byte* p = src)
            {
                var srcSlice = new[] { p, p + ySize, p + ySize + uSize, null };
                var srcStrides = new[] { strideY, strideU, strideV, 0 };
                ConvertInto(srcSlice, srcStrides, dst);
            }
        }

        /// <summary>NV12 源(Y 平面后紧跟交错的 UV 平面)转换到 dst。</summary>
        public unsafe void ConvertNv12Into(byte[] src, int strideY, int strideUv, byte[] dst)
        {
            // The interleaved UV plane is taken to start right after a tight _srcW*_srcH luma
            // plane.
            int ySize = _srcW * _srcH;
            fixed (byte* p = src)
            {
                var srcSlice = new[] { p, p + ySize, null, null };
                var srcStrides = new[] { strideY, strideUv, 0, 0 };
                ConvertInto(srcSlice, srcStrides, dst);
            }
        }

        /// <summary>在给定的 src 切片与 stride 上做 sws_scale,把 _dstBuffer 内容拷进 dst。</summary>
        /// <remarks>dst 长度低于 _dstBufferSize 时抛 ArgumentException。</remarks>
        private unsafe void ConvertInto(byte*[] srcSlice, int[] srcStrides, byte[] dst)
        {
            if (dst.Length < _dstBufferSize)
                throw new System.ArgumentException($"目标缓冲太小:{dst.Length} < {_dstBufferSize}", nameof(dst));
            byte_ptrArray4 dstData = new();
            int_array4 dstStrides = new();
            // Rebuilt on every call over the same _dstBuffer, with the same layout as _dstData.
            ffmpeg.av_image_fill_arrays(ref dstData, ref dstStrides, (byte*)_dstBuffer,
                _dstFmt, _dstW, _dstH, 1);
            var dst4 = new[] { dstData[0], dstData[1], dstData[2], dstData[3] };
            var dst4Stride = new[] { dstStrides[0], dstStrides[1], dstStrides[2], dstStrides[3] };
            // The whole source height is converted in one slice starting at row 0.
            ffmpeg.sws_scale(_ctx, srcSlice, srcStrides, 0, _srcH, dst4, dst4Stride);
            // Exactly _dstBufferSize bytes are copied. Any longer tail of dst is left untouched.
            Marshal.Copy(_dstBuffer, dst, 0, _dstBufferSize);
        }

        /// <summary>
        /// Allocates a fresh result array on each call. The Into variants avoid this by copying
        /// into a caller-owned array.
        /// </summary>
        private unsafe byte[] ConvertCore(byte*[] srcSlice, int[] srcStrides, int srcStride)
        {
            var dst4 = new[] { _dstData[0], _dstData[1], _dstData[2], _dstData[3] };
            var dst4Stride = new[] { _dstLinesize[0], _dstLinesize[1], _dstLinesize[2], _dstLinesize[3] };
            ffmpeg.sws_scale(_ctx, srcSlice, srcStrides, 0, _srcH, dst4, dst4Stride);
            var result = new byte[_dstBufferSize];
            Marshal.Copy(_dstBuffer, result, 0, _dstBufferSize);
            return result;
        }

        public unsafe void Dispose()
        {
            // Frees the unmanaged destination buffer, then the scaler context.
            if (_dstBuffer != IntPtr.Zero) { Marshal.FreeHGlobal(_dstBuffer); _dstBuffer = IntPtr.Zero; }
            ffmpeg.sws_freeContext(_ctx);
        }
    }

    #endregion
}
