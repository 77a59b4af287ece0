/*
 * Checks whether a marker rectangle shows up in a live capture of the display under it, and
 * reports which remote participants' videos are visible so the server can return a video policy.
 * The probe captures one monitor and samples the marker area of each frame, finishing when enough
 * distinct channel values appear or after a timeout. The visibility report lets only one request
 * run at a time; a call made during a request runs once more when that request ends. The
 * annotation transport accepts every call and does nothing.
 */
using System;
using System.Threading.Tasks;

namespace BrivoDor.Meeting;

public partial class MeetingRoomWindow : System.Windows.Window
{
    private enum ShareDanmakuProbeState
    {
        Idle,
        Probing,
        Safe,
        Unsafe
    }

    private async Task<bool?> TestShareDanmakuSafetyAsync(System.Windows.Int32Rect markerRect)
    {
        double localX = markerRect.X + markerRect.Width / 2.0;
        double localY = markerRect.Y + markerRect.Height / 2.0;
        NordeLix.ShareDisplay? chosen = null;
        foreach (var display in NordeLix.Win32ScreenCapture.ListShareableDisplays())
        {
            var frame = display.Frame;
            // The marker's centre picks the display, using half-open bounds so a point on a shared
            // edge belongs to only one display.
            if (localX >= frame.X && localX < frame.X + frame.Width
                && localY >= frame.Y && localY < frame.Y + frame.Height)
            {
                chosen = display;
                break;
            }
        }
        if (chosen == null)
        {
            return null;
        }

        // Continuations run asynchronously so the awaiting method does not resume on the capture
        // thread inside OnFrame.
        var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        NordeLix.Win32ScreenCapture? capture = null;
        try
        {
            capture = new NordeLix.Win32ScreenCapture();
            var (device, dxObject) = NordeLix.Win32ScreenCapture.CreateDevice();
            var item = capture.InvokeOnCaptureThread(
                () => NordeLix.Win32ScreenCapture.CreateItemForMonitor(chosen.Id));
            // Frames are not throttled here, so every delivered frame is sampled until the task
            // completes.
            capture.ShouldCapture = () => true;
            capture.OnFrame = (bgra, width, height, stride) =>
            {
                // A zero-sized frame or display would make the scale divide by zero, so the probe
                // gives up with null.
                if (chosen.Frame.Width <= 0 || chosen.Frame.Height <= 0 || width <= 0 || height <= 0)
                {
                    tcs.TrySetResult(null);
                    return;
                }
                // Maps logical display coordinates to captured pixels, for example a 1920-wide
                // display captured at 3840 gives scale 2, so a marker at X=100, width 50, covers
                // pixels 200 to 300.
                double scaleX = width / (double)chosen.Frame.Width;
                double scaleY = height / (double)chosen.Frame.Height;
                int x0 = (int)Math.Floor((markerRect.X - chosen.Frame.X) * scaleX);
                int y0 = (int)Math.Floor((markerRect.Y - chosen.Frame.Y) * scaleY);
                int x1 = (int)Math.Ceiling((markerRect.X - chosen.Frame.X + markerRect.Width) * scaleX);
                int y1 = (int)Math.Ceiling((markerRect.Y - chosen.Frame.Y + markerRect.Height) * scaleY);
                // The clamps keep the start inside the frame and make the end at least one pixel
                // past it, so the region is never empty.
                x0 = Math.Clamp(x0, 0, Math.Max(0, width - 1));
                y0 = Math.Clamp(y0, 0, Math.Max(0, height - 1));
                x1 = Math.Clamp(x1, x0 + 1, width);
                y1 = Math.Clamp(y1, y0 + 1, height);
                var colors = new System.Collections.Generic.HashSet<int>();
                // Every second pixel in each direction is sampled, and B, G and R bytes all go
                // into one set of byte values.
                for (int yy = y0; yy < y1; yy += 2)
                {
                    int row = yy * stride + x0 * 4;
                    for (int xx = x0; xx < x1; xx += 2)
                    {
                        // i equals yy*stride + xx*4; offsets past the buffer are skipped.
                        int i = row + (xx - x0) * 4;
                        if (i < 0 || i + 3 >= bgra.Length)
                        {
                            continue;
                        }
                        colors.Add(bgra[i]);
                        colors.Add(bgra[i + 1]);
                        colors.Add(bgra[i + 2]);
                        // More than eight distinct byte values counts as the marker being visible;
                        // a flatter area leaves the task pending until the timeout.
                        if (colors.Count > 8)
                        {
                            tcs.TrySetResult(true);
                            return;
                        }
                    }
                }
            };
            capture.Start(item, device, dxObject, true);
            // Waits up to 1500 ms for a result, and null means no decision.
            var timeout = await Task.WhenAny(tcs.Task, Task.Delay(1500));
            if (timeout != tcs.Task)
            {
                return null;
            }
            return await tcs.Task;
        }
        catch (Exception ex)
        {
            NordeLix.NordeLixLog.D("meeting share danmaku: 自检采集启动失败 " + ex.Message);
            return null;
        }
        finally
        {
            // The capture is disposed on every exit, including success, and errors from disposal
            // are ignored.
            try { capture?.Dispose(); } catch { }
        }
    }

    private async Task ReportVisibilityCoreAsync()
    {
        // Reports stop entirely once the server has answered Unsupported.
        if (_engine == null || !_demandSupported || !_capabilities.VideoDemand)
        {
            return;
        }
        // A call during a running request only sets the retry flag, so bursts collapse into one
        // follow-up report.
        if (_demandInFlight)
        {
            _demandRetryPending = true;
            return;
        }
        _demandInFlight = true;
        try
        {
            // `!= false` treats a missing dock as collapsed.
            bool collapsed = IsSharing && _videoDock?.Collapsed != false;
            // While sharing, the dock's non-local participants are reported, or none if collapsed;
            // otherwise the open panel on tab 0 reports its visible thumbnails minus the user's
            // own uid, else the dock participants.
            var dockIds = IsSharing
                ? (collapsed
                    ? new System.Collections.Generic.List<string>()
                    : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(
                            ChosenShareParticipants(MaxDockTiles(), keepCameraOff: Humans.Count <= 2),
                            p => !p.IsLocal),
                        p => p.Identity)))
                : (_panelOpen && _panelTab == 0
                    ? System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Where(VisibleThumbnailIdentities(), id => id != _join.Uid.ToString()))
                    : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(ChosenShareParticipants(MaxDockTiles()), p => !p.IsLocal),
                        p => p.Identity)));
            // A local share counts as visible even while the window is minimized.
            bool windowVisible = _localSharing
                || (IsVisible && WindowState != System.Windows.WindowState.Minimized);
            var result = await MeetingApi.ReportVisibilityAsync(
                _join.Meeting.MeetingNo, _join.Token, dockIds, _camOn, windowVisible, collapsed);
            // Returning here still runs the finally block.
            if (result.Ended)
            {
                CloseWith("会议已结束");
                return;
            }
            if (result.Unsupported)
            {
                _demandSupported = false;
                return;
            }
            ApplyVideoPolicy(result.Policy);
        }
        catch (Exception ex)
        {
            NordeLix.NordeLixLog.D("meeting visibility: " + ex.Message);
        }
        finally
        {
            _demandInFlight = false;
            // The follow-up report is started without awaiting and is skipped while leaving.
            if (_demandRetryPending && !_leaving)
            {
                _demandRetryPending = false;
                ReportVisibilityAsync();
            }
        }
    }
}

/// <summary>
/// Stores the callbacks but never invokes them; Connect calls neither onConnected nor onError, and
/// SendAnnot discards the JSON.
/// </summary>
internal sealed class MeetingLocalAnnotationTransport : NordeLix.IScreenAnnotationTransport
{
    public Action<string>? OnAnnot { get; set; }
    public Action<NordeLix.NordeLixError>? OnDisconnected { get; set; }
    public Action<string>? OnSessionChanged { get; set; }
    public Func<int>? SinceSeqProvider { get; set; }

    public void Connect(string roomId, string clientId, string? sessionId, string? roomToken,
        int sinceSeq, Action onConnected, Action<NordeLix.NordeLixError> onError) { }
    public void SendAnnot(string json) { }
    public void Close() { }
}
