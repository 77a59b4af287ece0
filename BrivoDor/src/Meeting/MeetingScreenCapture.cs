/*
 * Shares one screen source by building a capture item from a picker result, a window handle, a
 * display handle, or the primary display, then starting capture and forwarding frames and capture
 * issues as events. A frame-rate gate drops frames that arrive sooner than the interval after the
 * last accepted one. Only one capture runs at a time: Start throws while one is active, and Stop
 * or Dispose clears it so Start can be called again. If any step of Start fails, the new capture
 * is disposed and the exception is rethrown.
 */
using System;
using System.Linq;

namespace BrivoDor.Meeting;

/// <summary>会议共享：复用 NordeLix 的 WGC 捕获通路。</summary>
public sealed class MeetingScreenCapture : IDisposable
{
    private NordeLix.Win32ScreenCapture? _capture;
    private int _frameIntervalMs = 1000 / 15;
    private long _lastFrameTicks;

    public string SourceTitle { get; private set; } = "屏幕";
    public int SourceWidth { get; private set; }
    public int SourceHeight { get; private set; }

    public event Action<byte[], int, int, int>? Frame;  // bgra, width, height, stride
    public event Action<string>? Issue;

    public void Start(SharePickerWindow.ShareTarget target, int fps = 15)
    {
        if (_capture != null)
        {
            throw new InvalidOperationException("屏幕共享已经在运行");
        }
        // The interval is 1000/fps with a floor of 16 ms: fps 15 gives 66 ms, fps 120 gives 16,
        // and fps 0 or below gives 1000.
        _frameIntervalMs = Math.Max(16, 1000 / Math.Max(1, fps));
        var capture = new NordeLix.Win32ScreenCapture();
        try
        {
            // 优先用选择器给的 GraphicsCaptureItem，其次按窗口或显示器句柄创建；都没有才落回整屏
            global::Windows.Graphics.Capture.GraphicsCaptureItem item;
            int width;
            int height;
            if (target.Item is global::Windows.Graphics.Capture.GraphicsCaptureItem picked)
            {
                SourceTitle = target.Title;
                item = picked;
                width = picked.Size.Width;
                height = picked.Size.Height;
            }
            else if (target.WindowId != IntPtr.Zero)
            {
                // Items built from handles are created on the capture thread, and their size is
                // read there too.
                SourceTitle = target.Title;
                (item, width, height) = capture.InvokeOnCaptureThread(() =>
                {
                    var created = NordeLix.Win32ScreenCapture.CreateItemForWindow(target.WindowId);
                    return (created, created.Size.Width, created.Size.Height);
                });
            }
            else if (target.DisplayId != IntPtr.Zero)
            {
                SourceTitle = target.Title;
                (item, width, height) = capture.InvokeOnCaptureThread(() =>
                {
                    var created = NordeLix.Win32ScreenCapture.CreateItemForMonitor(target.DisplayId);
                    return (created, created.Size.Width, created.Size.Height);
                });
            }
            else
            {
                // 整屏：选主显示器
                var primary = NordeLix.Win32ScreenCapture.ListShareableDisplays()
                    .FirstOrDefault(d => d.IsPrimary)
                    ?? NordeLix.Win32ScreenCapture.ListShareableDisplays().FirstOrDefault();
                // Falls back to the first listed display when none is primary; with no displays
                // the throw is caught below and the capture is disposed.
                if (primary == null)
                {
                    throw new InvalidOperationException("没有可用显示器");
                }
                SourceTitle = string.IsNullOrWhiteSpace(target.Title) ? "整个屏幕" : target.Title;
                (item, width, height) = capture.InvokeOnCaptureThread(() =>
                {
                    var created = NordeLix.Win32ScreenCapture.CreateItemForMonitor(primary.Id);
                    return (created, created.Size.Width, created.Size.Height);
                });
            }
            // The source size is taken once at start and is not refreshed if the source later
            // resizes.
            SourceWidth = width;
            SourceHeight = height;
            // 节流：按 fps 跳帧
            capture.ShouldCapture = () =>
            {
                // With a 66 ms interval, frames at 1000, 1050 and 1066 ms are accepted, dropped
                // and accepted; the zero start value lets the first frame through.
                long now = Environment.TickCount64;
                if (now - _lastFrameTicks < _frameIntervalMs)
                {
                    return false;
                }
                _lastFrameTicks = now;
                return true;
            };
            capture.OnFrame = (bgra, w, h, stride) => Frame?.Invoke(bgra, w, h, stride);
            capture.OnCaptureIssue = issue => Issue?.Invoke(issue);
            // 选取器产出的 item 走 picker 通路
            if (target.Item != null)
            {
                capture.StartFromPickerItem(item, true);
            }
            else
            {
                var (device, dxObject) = NordeLix.Win32ScreenCapture.CreateDevice();
                capture.Start(item, device, dxObject, true);
            }
            // The field is set only after a successful start, so a failed Start leaves the object
            // ready for another attempt.
            _capture = capture;
            NordeLix.NordeLixLog.D($"meeting screen: start {SourceTitle} {SourceWidth}x{SourceHeight}@{fps}");
        }
        catch (Exception)
        {
            capture.Dispose();
            throw;
        }
    }

    public void Stop()
    {
        // The field is cleared before stopping so repeated Stop calls are harmless, and errors
        // from Stop and Dispose are ignored.
        var capture = _capture;
        _capture = null;
        try
        {
            capture?.Stop();
        }
        catch (Exception)
        {
        }
        try
        {
            capture?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    public void Dispose() => Stop();
}
