// LiveKit 会议模式的远端视频编码通道。
//
// 用 FFmpeg.AutoGen 的 H.264 编码器(优先 libx264,否则取默认 H.264 编码器),
// 把 BGRA/YUV420P 压成 H.264,输出 AVCC 编码帧,参数集变化时附带新的 avcC。
//
// 线程模型:线程安全(内部 lock),可从编码线程或控制路径驱动。
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using NordeLix;
using static NordeLix.FfmpegCodec;

namespace BrivoDor.Meeting
{
    /// <summary>
    /// Keeps one FFmpeg H.264 encoder open for a fixed output size. Every encode and Dispose runs
    /// under _gate, so the native context, frame, packet and converter are used by one caller at a
    /// time. The keyframe flag is the one piece of state changed outside the lock.
    /// </summary>
    public sealed unsafe class MeetingVideoEncoder : IDisposable
    {
        /// <summary>
        /// NewDescription is non-null only on a packet whose SPS/PPS produced an avcC that differs
        /// from the last one stored. Keyframe comes from the packet flag that the encoder sets, not
        /// from the request.
        /// </summary>
        public readonly record struct EncodedFrame(byte[] Avcc, bool Keyframe, uint TimestampMs, byte[]? NewDescription);

        /// <summary>
        /// These native objects are owned by this instance, used only under _gate, and freed in
        /// Dispose.
        /// </summary>
        private readonly AVCodecContext* _ctx;
        private readonly AVFrame* _frame;
        private readonly AVPacket* _packet;
        private readonly object _gate = new();
        private ColorConverter? _converter;
        private int _converterSourceWidth;
        private int _converterSourceHeight;
        private byte[] _yuv = Array.Empty<byte>();
        /// <summary>
        /// Counts frames sent in units of time_base (1/Fps), so each frame advances it by exactly
        /// 1.
        /// </summary>
        private long _pts;
        /// <summary>
        /// This is an int so Interlocked can swap it. It starts at 1, which makes the first encoded
        /// frame an I-frame without a request.
        /// </summary>
        private int _forceKey = 1;
        private bool _disposed;

        public int Width { get; }
        public int Height { get; }
        public int Fps { get; }
        public byte[]? AvcC { get; private set; }
        /// <summary>
        /// Derived from the current AvcC, which stays null until the first packet that carries
        /// parameter sets has been encoded.
        /// </summary>
        public string CodecString => MeetingProtocol.CodecString(AvcC);

        public MeetingVideoEncoder(int width, int height, int fps, int bitrate)
        {
            // YUV420P halves both dimensions for the chroma planes, so odd sizes are rejected. For
            // example, 1280×720 passes and 1281×720 throws.
            if (width < 16 || height < 16 || (width & 1) != 0 || (height & 1) != 0)
            {
                throw new ArgumentException($"H.264 编码尺寸非法:{width}×{height}(必须为偶数且 ≥16)");
            }
            Width = width;
            Height = height;
            Fps = Math.Max(1, fps);

            var codec = ffmpeg.avcodec_find_encoder_by_name("libx264");
            if (codec == null)
            {
                codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
            }
            if (codec == null)
            {
                throw new InvalidOperationException("H.264 编码器不可用(FFmpeg 需含 libx264)");
            }

            _ctx = ffmpeg.avcodec_alloc_context3(codec);
            if (_ctx == null)
            {
                throw new InvalidOperationException("avcodec_alloc_context3 失败");
            }
            _ctx->width = width;
            _ctx->height = height;
            _ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            _ctx->time_base = new AVRational { num = 1, den = Fps };
            _ctx->framerate = new AVRational { num = Fps, den = 1 };
            // The GOP is two seconds of frames. At 30 fps, the encoder inserts a keyframe at most
            // 60 frames apart, even without RequestKeyframe.
            _ctx->gop_size = Fps * 2;
            // Without B-frames, packets leave in send order, so the loop below can stamp each one
            // with the current frame count.
            _ctx->max_b_frames = 0;
            // Requested bitrates below 64 kbps are raised to 64 kbps.
            _ctx->bit_rate = Math.Max(64_000, bitrate);
            _ctx->thread_count = 1;
            _ctx->profile = 77; // FF_PROFILE_H264_MAIN
            ffmpeg.av_opt_set(_ctx->priv_data, "preset", "ultrafast", 0);
            ffmpeg.av_opt_set(_ctx->priv_data, "tune", "zerolatency", 0);
            // 每个关键帧前重复 SPS/PPS,便于中途加入的接收端解码
            ffmpeg.av_opt_set(_ctx->priv_data, "x264-params", "repeat-headers=1", 0);

            try
            {
                Check(ffmpeg.avcodec_open2(_ctx, codec, null), "avcodec_open2");

                _frame = ffmpeg.av_frame_alloc();
                if (_frame == null)
                {
                    throw new InvalidOperationException("av_frame_alloc 失败");
                }
                _frame->width = width;
                _frame->height = height;
                _frame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
                // The 32-byte alignment can make linesize larger than the plane width, which is why
                // CopyPlane handles a stride.
                Check(ffmpeg.av_frame_get_buffer(_frame, 32), "av_frame_get_buffer");

                _packet = ffmpeg.av_packet_alloc();
                if (_packet == null)
                {
                    throw new InvalidOperationException("av_packet_alloc 失败");
                }
            }
            catch
            {
                var frame = _frame;
                ffmpeg.av_frame_free(&frame);
                var ctx = _ctx;
                ffmpeg.avcodec_free_context(&ctx);
                throw;
            }

            NordeLixLog.D($"meeting encoder: H.264 就绪 {width}x{height}@{Fps}fps bitrate={bitrate}");
        }

        /// <summary>强制下一帧为关键帧。</summary>
        public void RequestKeyframe() => System.Threading.Interlocked.Exchange(ref _forceKey, 1);

        /// <summary>BGRA 帧 → AVCC 编码帧。</summary>
        public IReadOnlyList<EncodedFrame> EncodeBgra(byte[] bgra, int sourceWidth, int sourceHeight, int stride)
        {
            // Bad input returns an empty list instead of throwing. The stride is passed to the
            // converter unchecked.
            if (bgra == null || bgra.Length == 0 || sourceWidth <= 1 || sourceHeight <= 1)
            {
                return Array.Empty<EncodedFrame>();
            }
            lock (_gate)
            {
                if (_disposed)
                {
                    return Array.Empty<EncodedFrame>();
                }
                // Rebuilds the converter only when the source size changes; the output is always
                // the encoder's Width×Height.
                EnsureConverter(sourceWidth, sourceHeight);
                // Tightly packed I420 size. For 1280×720 this is 921600 + 640×360×2 = 1382400
                // bytes. The buffer only grows and is reused between frames.
                var yuvLength = Width * Height + (Width / 2) * (Height / 2) * 2;
                if (_yuv.Length < yuvLength)
                {
                    _yuv = new byte[yuvLength];
                }
                _converter!.ConvertFromPackedInto(bgra, stride, _yuv);
                return EncodeYuvLocked(_yuv);
            }
        }

        /// <summary>YUV420P 帧 → AVCC 编码帧。</summary>
        public IReadOnlyList<EncodedFrame> EncodeYuv420P(byte[] yuv)
        {
            if (yuv == null || yuv.Length == 0)
            {
                return Array.Empty<EncodedFrame>();
            }
            lock (_gate)
            {
                if (_disposed)
                {
                    return Array.Empty<EncodedFrame>();
                }
                return EncodeYuvLocked(yuv);
            }
        }

        private IReadOnlyList<EncodedFrame> EncodeYuvLocked(byte[] yuv)
        {
            var ySize = Width * Height;
            var uvSize = (Width / 2) * (Height / 2);
            // A short buffer returns before _pts or _forceKey change, so no frame number or
            // pending keyframe request is used up.
            if (yuv.Length < ySize + uvSize * 2)
            {
                return Array.Empty<EncodedFrame>();
            }
            CopyPlane(yuv, 0, Width, Height, _frame->data[0], _frame->linesize[0]);
            CopyPlane(yuv, ySize, Width / 2, Height / 2, _frame->data[1], _frame->linesize[1]);
            CopyPlane(yuv, ySize + uvSize, Width / 2, Height / 2, _frame->data[2], _frame->linesize[2]);
            _frame->pts = _pts++;
            // The flag is read and cleared in one atomic step. A RequestKeyframe arriving after
            // this point therefore applies to the next frame instead of being lost.
            var keyFrame = System.Threading.Interlocked.Exchange(ref _forceKey, 0) != 0;
            _frame->pict_type = keyFrame ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;
            _frame->flags = keyFrame ? ffmpeg.AV_FRAME_FLAG_KEY : 0;

            var sendResult = ffmpeg.avcodec_send_frame(_ctx, _frame);
            if (sendResult < 0)
            {
                // If the encoder refuses the frame, queued packets are pulled and discarded, then
                // the same frame is sent once more. A second failure throws.
                DrainPackets();
                Check(ffmpeg.avcodec_send_frame(_ctx, _frame), "avcodec_send_frame");
            }
            var result = new List<EncodedFrame>();
            while (true)
            {
                // Releases the previous packet's buffer. Its bytes were already copied into a
                // managed array.
                ffmpeg.av_packet_unref(_packet);
                var receiveResult = ffmpeg.avcodec_receive_packet(_ctx, _packet);
                // EAGAIN means the encoder wants more input, which is the normal end of the loop
                // for one frame. EOF ends it too.
                if (receiveResult == ffmpeg.AVERROR(ffmpeg.EAGAIN) || receiveResult == ffmpeg.AVERROR_EOF)
                {
                    break;
                }
                Check(receiveResult, "avcodec_receive_packet");
                if (_packet->size <= 0 || _packet->data == null)
                {
                    continue;
                }
                var packetData = new byte[_packet->size];
                Marshal.Copy((IntPtr)_packet->data, packetData, 0, _packet->size);
                var isKeyFrame = (_packet->flags & ffmpeg.AV_PKT_FLAG_KEY) != 0;
                byte[]? newAvcC = null;
                // With repeat-headers=1, keyframes carry SPS/PPS. A null AvcC converts to an empty
                // span, so the first extracted set always counts as new.
                if (MeetingProtocol.TryExtractParameterSets(packetData, out var sps, out var pps))
                {
                    var built = MeetingProtocol.BuildAvcC(sps, pps);
                    if (built != null && !built.AsSpan().SequenceEqual(AvcC))
                    {
                        AvcC = built;
                        newAvcC = built;
                    }
                }
                // A packet that converts to nothing is skipped. An avcC update found in it stays
                // stored in AvcC, but no frame carries it as NewDescription.
                var avcc = MeetingProtocol.AnnexBToAvcc(packetData);
                if (avcc.Length == 0)
                {
                    continue;
                }
                // Uses the frame count after the increment, not the packet's pts. For example, the
                // first frame at 30 fps gives _pts = 1 and 1000 / 30 = 33 ms.
                var ts = (uint)Math.Max(0, _pts * 1000 / Fps);
                result.Add(new EncodedFrame(avcc, isKeyFrame, ts, newAvcC));
            }
            return result;
        }

        // ===== 私有助手 =====

        private static void Check(int ret, string operation)
        {
            if (ret < 0)
            {
                throw new InvalidOperationException($"{operation} 失败(ret={ret})");
            }
        }

        private void DrainPackets()
        {
            // 极端背压下 x264 可能要求先取包才能再送帧,取尽后丢弃(宁丢帧不阻塞)
            for (var attempt = 0; attempt < 8; attempt++)
            {
                ffmpeg.av_packet_unref(_packet);
                var receiveResult = ffmpeg.avcodec_receive_packet(_ctx, _packet);
                if (receiveResult == ffmpeg.AVERROR(ffmpeg.EAGAIN) ||
                    receiveResult == ffmpeg.AVERROR_EOF ||
                    receiveResult < 0)
                {
                    break;
                }
            }
        }

        private void EnsureConverter(int sourceWidth, int sourceHeight)
        {
            if (_converter != null &&
                _converterSourceWidth == sourceWidth &&
                _converterSourceHeight == sourceHeight)
            {
                return;
            }
            // The old converter is released before a new one is built for the new source size.
            _converter?.Dispose();
            _converter = new ColorConverter(
                sourceWidth, sourceHeight, AVPixelFormat.AV_PIX_FMT_BGRA,
                Width, Height, AVPixelFormat.AV_PIX_FMT_YUV420P);
            _converterSourceWidth = sourceWidth;
            _converterSourceHeight = sourceHeight;
        }

        private static void CopyPlane(byte[] source, int sourceOffset, int width, int height,
            byte* destination, int stride)
        {
            if (destination == null || width <= 0 || height <= 0)
            {
                return;
            }
            // When rows are contiguous, one bulk copy moves the whole plane.
            if (stride == width)
            {
                Marshal.Copy(source, sourceOffset, (IntPtr)destination, width * height);
                return;
            }
            fixed (byte* sourcePtr = source)
            {
                for (var y = 0; y < height; y++)
                {
                    // Copies row by row into the padded FFmpeg plane. The (long) cast keeps stride
                    // × y from overflowing int on tall planes.
                    Buffer.MemoryCopy(
                        sourcePtr + sourceOffset + y * width,
                        destination + stride * (long)y,
                        width,
                        width);
                }
            }
        }

        public void Dispose()
        {
            // Taking the lock keeps buffers from being freed mid-encode. Once disposed, the encode
            // methods return empty lists.
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                _converter?.Dispose();
                _converter = null;
                // Local copies are needed because the free functions take the address of the
                // pointer and set it to null, and readonly fields cannot be passed that way.
                var packet = _packet;
                ffmpeg.av_packet_free(&packet);
                var frame = _frame;
                ffmpeg.av_frame_free(&frame);
                var ctx = _ctx;
                ffmpeg.avcodec_free_context(&ctx);
            }
        }
    }
}
