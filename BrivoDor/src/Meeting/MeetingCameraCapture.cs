/*
 * Captures a camera through an FFmpeg input device on a background thread and delivers frames to
 * listeners as BGRA at a fixed output size. Start launches the thread with an optional preferred
 * device, and Stop sets `_stop` and then waits briefly for the thread to end. The device is chosen
 * in this order: the preferred name, then the NORDELIX_MEETING_CAMERA environment variable, then
 * the first listed source. OpenInput first asks for the configured size and frame rate, then
 * retries with the device's own settings. Deliver throttles frames to OutputFps, rescales each one
 * into a single reused buffer, and raises Frame.
 */
using System;
using System.Collections.Generic;

namespace BrivoDor.Meeting;

public sealed partial class MeetingCameraCapture : IDisposable
{
    private readonly int OutputWidth;
    private readonly int OutputHeight;
    private readonly int OutputFps;

    /// <summary>
    /// The size and rate are clamped to at least 160x120 and 1 fps, so width 100 becomes 160. The
    /// BGRA buffer is sized once here, at width × height × 4 bytes; 640x480 gives 1,228,800 bytes.
    /// </summary>
    public MeetingCameraCapture(int width = 640, int height = 480, int fps = 15)
    {
        OutputWidth = Math.Max(160, width);
        OutputHeight = Math.Max(120, height);
        OutputFps = Math.Max(1, fps);
        _bgra = new byte[OutputWidth * OutputHeight * 4];
    }

    /// <summary>
    /// The arguments are the buffer, width, height and stride (width × 4). The same buffer is
    /// passed on every call and overwritten by the next frame, so a handler that keeps the pixels
    /// must copy them.
    /// </summary>
    public event Action<byte[], int, int, int>? Frame;

    public event Action? Started;

    public event Action<string>? Failed;

    private System.Threading.Thread? _thread;
    /// <summary>
    /// Volatile because it is written by the caller of Stop and read on the capture thread and
    /// inside FFmpeg's interrupt callback.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Keeping the delegate in a field keeps it reachable while native code holds its function
    /// pointer.
    /// </summary>
    private FFmpeg.AutoGen.AVIOInterruptCB_callback? _interruptCallback;
    private readonly byte[] _bgra;

    /// <summary>
    /// True from Start until Stop is called.
    /// </summary>
    public bool IsRunning => _thread != null && !_stop;

    public void Start(string? preferredDevice = null)
    {
        // A second Start is ignored until Stop has been called. If Stop left a thread still
        // finishing, Start waits for it to end before creating a new one.
        if (_thread != null)
        {
            if (!_stop)
            {
                return;
            }

            _thread.Join();
            _thread = null;
        }

        _stop = false;
        _thread = new System.Threading.Thread(() => Run(preferredDevice))
        {
            IsBackground = true,
            Name = "meeting-camera"
        };
        _thread.Start();
    }

    private static void Check(int ret, string operation)
    {
        if (ret < 0)
        {
            throw new InvalidOperationException($"{operation} 失败(ret={ret})");
        }
    }

    private unsafe FFmpeg.AutoGen.AVFormatContext* OpenInput(FFmpeg.AutoGen.AVInputFormat* input, string url)
    {
        // Makes two attempts: the first with video_size and framerate options, the second without
        // them, using the device's own settings. The first context that opens and yields stream
        // info is returned.
        foreach (var includeSize in new[] { true, false })
        {
            var ctx = FFmpeg.AutoGen.ffmpeg.avformat_alloc_context();
            if (ctx == null)
            {
                return null;
            }

            // Returning 1 once `_stop` is set tells FFmpeg to abort blocking opens and reads, so
            // Stop does not have to wait on a device call.
            _interruptCallback = _ => _stop ? 1 : 0;
            ctx->interrupt_callback.callback = _interruptCallback;
            FFmpeg.AutoGen.AVDictionary* options = null;
            try
            {
                if (includeSize)
                {
                    FFmpeg.AutoGen.ffmpeg.av_dict_set(&options, "video_size", $"{OutputWidth}x{OutputHeight}", 0);
                    FFmpeg.AutoGen.ffmpeg.av_dict_set(&options, "framerate", OutputFps.ToString(), 0);
                }
                // The same rtbufsize is set on both attempts.
                FFmpeg.AutoGen.ffmpeg.av_dict_set(&options, "rtbufsize", "10000000", 0);
                var ret = FFmpeg.AutoGen.ffmpeg.avformat_open_input(&ctx, url, input, &options);
                if (ret >= 0)
                {
                    // Freeing here is needed because `options` is reused. av_dict_free nulls the
                    // pointer, so the free in the finally block does no harm.
                    FFmpeg.AutoGen.ffmpeg.av_dict_free(&options);
                    // If no stream info is found, the context is closed and the next attempt is
                    // tried.
                    if (FFmpeg.AutoGen.ffmpeg.avformat_find_stream_info(ctx, null) < 0)
                    {
                        FFmpeg.AutoGen.ffmpeg.avformat_close_input(&ctx);
                        continue;
                    }
                    return ctx;
                }

                NordeLix.NordeLixLog.D($"meeting camera: 打开失败{(includeSize ? "(640x480@15)" : "(原生参数)")} {FfmpegErrorText(ret)}");
            }
            finally
            {
                FFmpeg.AutoGen.ffmpeg.av_dict_free(&options);
            }

            if (ctx != null)
            {
                FFmpeg.AutoGen.ffmpeg.avformat_close_input(&ctx);
            }

            // Cleared only after a failed attempt. A successful open keeps the callback alive for
            // the context that is returned.
            _interruptCallback = null;
        }

        return null;
    }

    private long _lastFrameTicks;
    private int _lastWidth;
    private int _lastHeight;
    private unsafe FFmpeg.AutoGen.SwsContext* _sws;
    private FFmpeg.AutoGen.AVPixelFormat _lastFormat = FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_NONE;

    private unsafe void Deliver(FFmpeg.AutoGen.AVFrame* frame)
    {
        var now = Environment.TickCount64;
        // Sets the minimum gap between delivered frames. At 15 fps, 1000 / 15 = 66 ms, so frames
        // arriving sooner are dropped. `_lastFrameTicks` starts at zero, so the first frame always
        // passes.
        if (now - _lastFrameTicks < 1000 / OutputFps)
        {
            return;
        }

        // The timestamp is updated before the size check, so a rejected frame still uses up its
        // time slot.
        _lastFrameTicks = now;
        var srcWidth = frame->width;
        var srcHeight = frame->height;
        var srcFormat = (FFmpeg.AutoGen.AVPixelFormat)frame->format;
        if (srcWidth <= 1 || srcHeight <= 1)
        {
            return;
        }

        // The scaler is rebuilt only when the source width, height or pixel format changes.
        // Otherwise the cached context is reused.
        if (_sws == null || srcWidth != _lastWidth || srcHeight != _lastHeight || srcFormat != _lastFormat)
        {
            if (_sws != null)
            {
                FFmpeg.AutoGen.ffmpeg.sws_freeContext(_sws);
            }

            _sws = FFmpeg.AutoGen.ffmpeg.sws_getContext(
                srcWidth, srcHeight, srcFormat,
                OutputWidth, OutputHeight, FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGRA,
                1, null, null, null);
            _lastWidth = srcWidth;
            _lastHeight = srcHeight;
            _lastFormat = srcFormat;
        }

        // sws_getContext may fail for an unsupported format. The frame is then skipped, and
        // creation is tried again on the next frame.
        if (_sws == null)
        {
            return;
        }

        var src = new[] { frame->data[0], frame->data[1], frame->data[2], frame->data[3] };
        var srcStride = new[] { frame->linesize[0], frame->linesize[1], frame->linesize[2], frame->linesize[3] };
        fixed (byte* dstPtr = _bgra)
        {
            var dst = new[] { dstPtr, (byte*)0, (byte*)0, (byte*)0 };
            var dstStride = new[] { OutputWidth * 4, 0, 0, 0 };
            // Scales the whole source height into the fixed output size. The aspect ratio is not
            // kept, so a 1280x720 source is stretched to 640x480.
            FFmpeg.AutoGen.ffmpeg.sws_scale(_sws, src, srcStride, 0, srcHeight, dst, dstStride);
        }

        try
        {
            // Handler exceptions are caught and logged, so a failing listener does not stop the
            // capture thread.
            Frame?.Invoke(_bgra, OutputWidth, OutputHeight, OutputWidth * 4);
        }
        catch (Exception ex)
        {
            NordeLix.NordeLixLog.D("meeting camera: frame handler error " + ex.Message);
        }
    }

    /// <summary>
    /// Leading and trailing spaces are trimmed from a preferred or environment name. It is used as
    /// given and not checked against the device list.
    /// </summary>
    private static unsafe string ResolveDevice(FFmpeg.AutoGen.AVInputFormat* input, string? preferred)
    {
        var env = preferred;
        if (string.IsNullOrWhiteSpace(env))
        {
            env = Environment.GetEnvironmentVariable("NORDELIX_MEETING_CAMERA");
        }
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim();
        }

        var devices = ListDevices(input);
        if (devices.Count == 0)
        {
            // Throws when the device list is empty or could not be read, since ListDevices returns
            // an empty list on failure.
            throw new InvalidOperationException("没有找到摄像头(或摄像头被 Windows 隐私设置禁用)");
        }

        return devices[0];
    }

    private static unsafe List<string> ListDevices(FFmpeg.AutoGen.AVInputFormat* input)
    {
        var names = new List<string>();
        FFmpeg.AutoGen.AVDeviceInfoList* list = null;
        try
        {
            if (FFmpeg.AutoGen.ffmpeg.avdevice_list_input_sources(input, null, null, &list) < 0 || list == null)
            {
                return names;
            }

            // Collects the device names, which are what gets opened. The descriptions are only
            // used in the log line, and entries with blank names are skipped.
            for (var i = 0; i < list->nb_devices; i++)
            {
                var device = list->devices[i];
                if (device == null)
                {
                    continue;
                }

                var name = System.Runtime.InteropServices.Marshal.PtrToStringUTF8((IntPtr)device->device_name);
                var description = System.Runtime.InteropServices.Marshal.PtrToStringUTF8((IntPtr)device->device_description);
                var shown = !string.IsNullOrWhiteSpace(description) ? description : name;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    NordeLix.NordeLixLog.D($"meeting camera: 发现设备 {shown} ({name})");
                    names.Add(name!);
                }
            }
        }
        finally
        {
            if (list != null)
            {
                // The list is freed on every path, including after an exception while reading it.
                FFmpeg.AutoGen.ffmpeg.avdevice_free_list_devices(&list);
            }
        }

        return names;
    }

    /// <summary>
    /// Uses av_strerror with a 256-byte stack buffer. It falls back to a generic "FFmpeg 错误 N" text
    /// if the lookup returns nothing or throws.
    /// </summary>
    public static unsafe string FfmpegErrorText(int code)
    {
        var buffer = stackalloc byte[256];
        try
        {
            FFmpeg.AutoGen.ffmpeg.av_strerror(code, buffer, 256);
            var text = System.Runtime.InteropServices.Marshal.PtrToStringUTF8((IntPtr)buffer);
            return string.IsNullOrWhiteSpace(text) ? $"FFmpeg 错误 {code}" : text;
        }
        catch (Exception)
        {
            return $"FFmpeg 错误 {code}";
        }
    }

    public void Stop()
    {
        _stop = true;
        try
        {
            // Waits at most 1.5 s. If the thread is still running, the reference is kept so that
            // a later Start waits for the old thread to finish before creating a new one.
            if (_thread != null && !_thread.Join(1500))
            {
                return;
            }
        }
        catch (Exception)
        {
        }
        _thread = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
