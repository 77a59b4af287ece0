/*
 * The capture thread of MeetingCameraCapture: opens the camera through FFmpeg's DirectShow input,
 * decodes its video stream and hands every picture to Deliver until Stop. Started fires once the
 * device is open; any failure ends the thread with Failed and its reason.
 */
using FFmpeg.AutoGen;

namespace BrivoDor.Meeting;

public sealed partial class MeetingCameraCapture
{
    private unsafe void Run(string? preferredDevice)
    {
        AVFormatContext* fmt = null;
        AVCodecContext* codec = null;
        AVPacket* packet = null;
        AVFrame* frame = null;
        try
        {
            ffmpeg.avdevice_register_all();
            var input = ffmpeg.av_find_input_format("dshow");
            if (input == null) throw new InvalidOperationException("FFmpeg 缺少 dshow 采集");
            var device = ResolveDevice(input, preferredDevice);
            fmt = OpenInput(input, "video=" + device);
            if (fmt == null) throw new InvalidOperationException("无法打开摄像头: " + device);
            AVCodec* decoder = null;
            int stream = ffmpeg.av_find_best_stream(fmt, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &decoder, 0);
            Check(stream, "av_find_best_stream");
            codec = ffmpeg.avcodec_alloc_context3(decoder);
            Check(ffmpeg.avcodec_parameters_to_context(codec, fmt->streams[stream]->codecpar), "avcodec_parameters_to_context");
            Check(ffmpeg.avcodec_open2(codec, decoder, null), "avcodec_open2");
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();
            NordeLix.NordeLixLog.D("meeting camera: 已打开 " + device);
            Started?.Invoke();
            while (!_stop)
            {
                int ret = ffmpeg.av_read_frame(fmt, packet);
                if (ret < 0)
                {
                    if (_stop) break;
                    throw new InvalidOperationException("摄像头读取失败: " + FfmpegErrorText(ret));
                }
                if (packet->stream_index == stream && ffmpeg.avcodec_send_packet(codec, packet) >= 0)
                    while (ffmpeg.avcodec_receive_frame(codec, frame) >= 0)
                        Deliver(frame);
                ffmpeg.av_packet_unref(packet);
            }
        }
        catch (Exception ex)
        {
            if (!_stop) Failed?.Invoke(ex.Message);
        }
        finally
        {
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (packet != null) ffmpeg.av_packet_free(&packet);
            if (codec != null) ffmpeg.avcodec_free_context(&codec);
            if (fmt != null) ffmpeg.avformat_close_input(&fmt);
            if (_sws != null)
            {
                ffmpeg.sws_freeContext(_sws);
                _sws = null;
            }
            _interruptCallback = null;
        }
    }
}
