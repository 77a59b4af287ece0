/*
 * Coordinates the floating windows around a local screen share and the zoom and pan of a remote
 * share being viewed. When sharing starts, InstallAnnotationOverlay builds the drawing overlay and
 * toolbar (or plain brackets) plus the share bar over the physical share frame. Frame updates then
 * move every window, and UninstallAnnotationOverlay tears them down and resets the shared fields.
 * The comment overlay follows the share frame while sharing and the stage frame otherwise, and
 * ProbeWgcMarkerAsync checks captured frames for a marker. For viewers, wheel, click and drag
 * input updates _screenZoom and _screenPanX/Y through ApplyShareZoom, which clamps them and pushes
 * them to the engine.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LiveKit.Proto;
using Microsoft.Win32;
using NordeLix;
using BrivoDor.Overlay;
using FlyleafLib;
using FlyleafLib.Controls.WPF;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using Cursor = System.Windows.Input.Cursor;
using BrivoDor.UI;

namespace BrivoDor.Meeting;

public partial class MeetingRoomWindow : Window
{
    private static async Task<bool?> ProbeWgcMarkerAsync(Int32Rect markerRect)
    {
        // Give the highlighted marker (our own window on top) a moment to reach the screen before
        // capturing; several consecutive clean frames are required to call the healing done.
        await Task.Delay(350);
        // Screen capture session on display 0, disposed when the method returns on any path.
        using var session = NordeLix.Win32.ScreenWgc.Start(0);
        bool sawFrame = false;
        int clean = 0;
        // The deadline is 1500 ms counted after the 350 ms delay, so the whole probe takes roughly
        // two seconds at most.
        const long timeoutTicks = 1500;
        long until = Environment.TickCount64 + timeoutTicks;
        while (Environment.TickCount64 <= until)
        {
            // A frame that still shows the marker resets the clean streak, so true needs 5
            // marker-free frames in a row with none showing it between them.
            if (session.TryGetFrame(17, out int bw, out int bh, out int stride, out byte[] bgra))
            {
                sawFrame = true;
                if (ContainsProbeMarker(bgra, bw, bh, stride, markerRect, session.DisplayFrame))
                {
                    clean = 0;
                }
                else if (++clean >= 5)
                {
                    return true;
                }
            }
            else if (Environment.TickCount64 + 17 <= until)
            {
                await Task.Delay(17);
            }
        }
        // Three outcomes: true after a clean streak, false if frames arrived but no streak
        // completed in time, null if capture produced no frame at all.
        return sawFrame ? false : null;
    }

    /// <summary>
    /// Scans the BGRA frame inside the marker rectangle for any pixel with blue and red at least
    /// 0xEF and green at most 0x11, a bright magenta-like colour.
    /// </summary>
    private static bool ContainsProbeMarker(byte[] bgra, int width, int height, int stride, Int32Rect marker, Int32Rect display)
    {
        // Converts the marker from screen coordinates to frame coordinates; e.g. a marker at
        // (2000,100) on a display whose origin is (1920,0) starts at (80,100) in the frame.
        int x0 = marker.X - display.X;
        int y0 = marker.Y - display.Y;
        // A marker that does not lie wholly inside the frame is reported as absent.
        if (x0 < 0 || y0 < 0 || x0 + marker.Width > width || y0 + marker.Height > height)
        {
            return false;
        }

        for (int y = 0; y < marker.Height; y++)
        {
            // Byte offset of the row's first marker pixel: stride bytes per row plus 4 bytes per
            // pixel.
            int row = (y0 + y) * stride + x0 * 4;
            for (int x = 0; x < marker.Width; x++)
            {
                if (bgra[row] >= 0xEF && bgra[row + 1] <= 0x11 && bgra[row + 2] >= 0xEF)
                {
                    return true;
                }
                row += 4;
            }
        }
        return false;
    }

    /// <summary>
    /// Hides the share-layer comment window and cancels any running probe, advancing the probe
    /// session counter only when a probe was active.
    /// </summary>
    private void HideShareDanmaku()
    {
        if (_shareDanmakuProbe != ShareDanmakuProbeState.Idle)
        {
            _shareDanmakuProbe = ShareDanmakuProbeState.Idle;
            _shareDanmakuProbeSession++;
        }
        _shareDanmaku?.SetVisible(false);
    }

    /// <summary>
    /// Routes a comment to the share-layer window only when that layer is enabled and the user is
    /// sharing a capture region locally; otherwise it goes to the live overlay, created on demand.
    /// Both receive the current tick count as the comment's time.
    /// </summary>
    private void PushDanmakuToActiveLayer(string name, string text, bool own, bool join = false)
    {
        if (UseShareDanmakuLayer && _localSharing && _captureRegion)
        {
            UpdateShareDanmaku();
            _shareDanmaku?.PushDanmaku(name, text, own, Environment.TickCount64, join);
        }
        else
        {
            EnsureLiveOverlay();
            _liveOverlay?.PushDanmaku(name, text, own, Environment.TickCount64, join);
        }
    }

    /// <summary>
    /// Refreshes the share-layer window before the early return, so that layer is updated even
    /// while leaving or when the live overlay is gone.
    /// </summary>
    private void UpdateLiveOverlayVisibility()
    {
        UpdateShareDanmaku();
        if (_leaving || _liveOverlay is null || _liveOverlay.IsClosed)
        {
            return;
        }

        // SetCaptureExcluded's return value is read as whether the exclusion took effect, so while
        // sharing the overlay stays visible when it is not captured or when it has just been
        // excluded from capture.
        bool captured = LocalShareCaptured;
        bool captureChanged = _liveOverlay.SetCaptureExcluded(captured);
        bool shouldBeVisible = _localSharing
            ? !_shareWindowMissing && (!captured || captureChanged)
            : IsVisible && WindowState != WindowState.Minimized;
        _liveOverlay.SetVisible(shouldBeVisible);
        // Topmost only during a local share, where the overlay floats above other applications'
        // windows.
        _liveOverlay.SetTopmost(_localSharing);
    }

    private Int32Rect? StageFrame() => ShareStageGeometry.StageFrame(this, StageRoot);

    /// <summary>
    /// Places the comment overlay over the share frame while sharing, or over the meeting stage
    /// owned by this window otherwise, then recomputes visibility and z-order.
    /// </summary>
    private void UpdateLiveOverlayPosition()
    {
        if (!_leaving)
        {
            UpdateShareDanmaku();
        }
        if (_leaving || _liveOverlay is null || _liveOverlay.IsClosed || !IsLoaded)
        {
            return;
        }
        try
        {
            if (_localSharing)
            {
                // A missing target window or an empty frame (as left by
                // UninstallAnnotationOverlay) hides the overlay instead of moving it.
                if (_shareWindowMissing || _shareFrame.Width <= 0 || _shareFrame.Height <= 0)
                {
                    _liveOverlay.SetVisible(false);
                    return;
                }
                _liveOverlay.SetFloating(true);
                _liveOverlay.ShowAtPhysical(_shareFrame);
            }
            else
            {
                var frame = StageFrame();
                // No stage frame yet (e.g. before layout) leaves the overlay where it is.
                if (frame is null)
                {
                    return;
                }
                _liveOverlay.SetFloating(false);
                _liveOverlay.SetOwnerWindow(this);
                _liveOverlay.ShowAtPhysical(frame.Value);
            }
            UpdateLiveOverlayVisibility();
            OrderOverlayWindows();
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"meeting overlay: 定位失败 {ex.Message}");
        }
    }

    /// <summary>
    /// Orders the video dock and overlays by handle; nothing happens until the dock window has a
    /// handle.
    /// </summary>
    private void OrderOverlayWindows()
    {
        var dockHandle = _videoDock is null ? IntPtr.Zero : new WindowInteropHelper(_videoDock).Handle;
        var danmakuHandle = _liveOverlay is null ? IntPtr.Zero : new WindowInteropHelper(_liveOverlay).Handle;
        var shareBarHandle = _shareDanmaku is not { IsClosed: false } dm
            ? IntPtr.Zero
            : new WindowInteropHelper(dm).Handle;
        if (dockHandle == IntPtr.Zero)
        {
            return;
        }
        if (danmakuHandle != IntPtr.Zero)
        {
            // The comment overlay is passed as the insert-after window, so in SetWindowPos terms
            // the dock goes just below it.
            Win32.SetWindowPos(dockHandle, danmakuHandle, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }
        if (shareBarHandle != IntPtr.Zero)
        {
            // The share-layer comment window is then placed just below the dock.
            Win32.SetWindowPos(shareBarHandle, dockHandle, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }
    }

    /// <summary>
    /// Picks capture settings by meeting size: up to 8 people gets 1920x1080 at 30 and 8,000,000; 9
    /// to 50 keeps 1080p but drops to 15 and 3,000,000; 51 or more uses 1280x720, 15 and 1,500,000.
    /// Zero or negative counts fall in the first tier.
    /// </summary>
    private static ShareProfile ShareProfileFor(int people)
    {
        if (people <= 8)
        {
            return new ShareProfile(1920, 1080, 30, 8_000_000);
        }
        if (people <= 50)
        {
            return new ShareProfile(1920, 1080, 15, 3_000_000);
        }
        return new ShareProfile(1280, 720, 15, 1_500_000);
    }

    /// <summary>Physical rectangle of the chosen share target.</summary>
    private static Int32Rect ShareFrameFor(SharePickerWindow.ShareTarget target) =>
        ShareStageGeometry.TryTargetFrame(target, out var frame)
            ? frame
            : new Int32Rect(0, 0, 1920, 1080);

    /// <summary>
    /// Builds the local-share UI for a physical frame, first removing any earlier set so a second
    /// call never leaves stray windows. Each share gets a fresh 32-character hex session id.
    /// </summary>
    private void InstallAnnotationOverlay(Int32Rect frame, bool windowShare, bool allowAnnotation, bool captureRegion)
    {
        UninstallAnnotationOverlay();
        _shareFrame = frame;
        _windowShare = windowShare;
        _captureRegion = captureRegion;
        _shareSessionId = Guid.NewGuid().ToString("N");
        try
        {
            bool annotationReady = false;
            // The overlay window starts without hit testing; SetClickThrough below and
            // UpdateOverlayInteraction decide later whether it takes mouse input.
            if (allowAnnotation)
            {
                _annotation = NordeLixApi.CreateScreenAnnotation();
                if (_annotation.CreateOverlayView() is AnnotationOverlay overlayView)
                {
                    annotationReady = true;
                    _annotOverlay = new AnnotationOverlayWindow(overlayView, excludeFromCapture: false, showBrackets: false);
                    _annotToolbar = new FloatingToolbarWindow { ShowAllowToggle = false };
                    // The Text tool takes keyboard focus only while annotating; any other tool
                    // returns the overlay to no-activate mode, and Text chosen while not
                    // annotating leaves activation unchanged.
                    _annotToolbar.ToolChanged += tool =>
                    {
                        _annotation?.SetTool(tool);
                        if (tool == AnnotationTool.Text && _annotating)
                        {
                            _annotOverlay?.ActivateForTextInput();
                        }
                        else if (tool != AnnotationTool.Text)
                        {
                            _annotOverlay?.RestoreNoActivate();
                        }
                        UpdateOverlayInteraction();
                    };
                    _annotToolbar.ColorChanged += color => _annotation?.SetColor(color);
                    _annotToolbar.StrokeWidthChanged += width => _annotation?.SetStrokeWidth(width);
                    _annotToolbar.UndoRequested += () => _annotation?.Undo();
                    _annotToolbar.RedoRequested += () => _annotation?.Redo();
                    _annotToolbar.ClearRequested += () => _annotation?.Clear();
                    _annotToolbar.DeleteSelectedRequested += () => _annotation?.DeleteSelected();
                    _annotToolbar.CloseRequested += () => SetAnnotationEnabled(false);
                    // Starts annotation as the drawer for this meeting and user, with a local
                    // transport and the new share session id.
                    _annotation.Start(new ScreenAnnotationConfig(
                        _join.Meeting.MeetingNo,
                        _join.Uid.ToString(),
                        new MeetingLocalAnnotationTransport())
                    {
                        IsAnnotator = true,
                        SessionId = _shareSessionId,
                    });
                    _annotation.OnVideoSizeChanged(frame.Width, frame.Height);
                    _annotOverlay.ShowAtPhysical(frame.X, frame.Y, frame.Width, frame.Height);
                    // Drawing starts off: clicks pass through to the shared content until
                    // SetAnnotationEnabled turns it on.
                    _annotOverlay.SetClickThrough(true);
                    _annotOverlay.SetBracketsVisible(false);
                    _annotToolbar.Owner = _annotOverlay;
                }
                else
                {
                    // Annotation unavailable (native init failed): show plain brackets instead.
                    try { _annotation?.Stop(); } catch { }
                    _annotation = null;
                }
            }
            // Brackets outline the share only when there is no annotation overlay and the share is
            // not a capture region.
            if (!annotationReady && !_captureRegion)
            {
                _shareBrackets = new MeetingShareBracketsWindow();
                _shareBrackets.ShowAtPhysical(frame.X, frame.Y, frame.Width, frame.Height);
            }
            _shareBar = new RoomShareBarWindow(new RoomShareBarWindow.Options(
                ChatEntry: true,
                ChatLabel: "消息",
                HandEntry: true,
                HandLabel: "举手",
                LeaveLabel: "结束",
                InitialShareLabel: "共享屏幕"));
            _shareBar.MicToggled += () => OnMicClick(this, new RoutedEventArgs());
            _shareBar.CameraToggled += () => OnCameraClick(this, new RoutedEventArgs());
            _shareBar.ShareToggled += () => OnShareClick(this, new RoutedEventArgs());
            _shareBar.AnnotateToggled += () => SetAnnotationEnabled(!_annotating);
            _shareBar.ChatClicked += () => ToggleMeetingPanel(PanelTab.Messages);
            _shareBar.MembersClicked += () => ToggleMeetingPanel(PanelTab.Members);
            _shareBar.MoreClicked += () => ShowMoreMenu(_shareBar);
            _shareBar.HandClicked += () => OnHandClick(this, new RoutedEventArgs());
            _shareBar.LeaveClicked += () => OnLeaveClick(this, new RoutedEventArgs());
            _shareBar.BarResized += RecenterShareBar;
            // After a DPI change the bar's size in pixels changes, so recentring waits until
            // layout has run at Loaded priority.
            _shareBar.DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(RecenterShareBar), DispatcherPriority.Loaded);
            // Once the user drags the bar, RecenterShareBar stops moving it for the rest of this
            // share.
            _shareBar.UserDragged += () =>
            {
                _shareBarDragged = true;
                if (_annotating)
                {
                    _annotToolbar?.PositionAboveWindow(_shareBar);
                }
            };
            _shareBarDragged = false;
            // Owner is the annotation overlay if present, else the brackets window; it stays null
            // when neither exists.
            _shareBar.Owner = (Window?)_annotOverlay ?? _shareBrackets;
            _shareBar.SyncStates(muted: !_micOn, cameraOn: _camOn, sharing: true);
            // Shows the annotate button as available only if annotation started, in the off state.
            _shareBar.SetAnnotateState(annotationReady, false);
            SyncShareBarChatState();
            _shareBar.Show();
            _shareBar.SetDangerLabel(IsManager ? "结束" : "离开");
            ApplySpeakingVisuals();
            RecenterShareBar();
            _annotToolbar?.Hide();
            // Every new share starts with annotation off and the toolbar hidden.
            _annotating = false;
            AnnotateCell.Visibility = annotationReady ? Visibility.Visible : Visibility.Collapsed;
            AnnotateButton.Content = "标注";
            AnnotateLabel.Text = "标注";
        }
        catch (Exception ex)
        {
            // Any failure while building removes whatever part was already created.
            NordeLixLog.D($"meeting annot: 安装失败 {ex.Message}");
            UninstallAnnotationOverlay();
        }
    }

    /// <summary>
    /// Centres the share bar at the bottom of the share frame in physical pixels, within the work
    /// area when one is found, with a margin of 10.
    /// </summary>
    private void RecenterShareBar()
    {
        // Skips until there is a share frame and the bar has a measured size.
        if (_shareBar is null || _shareFrame.Width <= 0 || _shareBar.Width <= 0 || _shareBar.Height <= 0)
        {
            return;
        }
        if (_shareBarDragged)
        {
            // Keep toolbar adjacency after the user moves the share bar.
            if (_annotating)
            {
                _annotToolbar?.PositionAboveWindow(_shareBar);
            }
            return;
        }

        Matrix scale = ShareStageGeometry.DeviceScale(_shareBar);
        // An identity matrix from the bar is taken as unknown scale (e.g. before its window
        // exists) and replaced by the meeting window's scale.
        if (scale == Matrix.Identity)
        {
            scale = ShareStageGeometry.DeviceScale(this);
        }

        StageRect? work = null;
        StageRect? monitorWork = null;
        if (ShareStageGeometry.TryWorkArea(_shareFrame, out StageRect workRect, out StageRect monitorRect))
        {
            work = workRect;
            monitorWork = monitorRect;
        }

        var (left, top) = ShareStageMath.BottomCenter(
            new StageRect(_shareFrame.X, _shareFrame.Y, _shareFrame.Width, _shareFrame.Height),
            _shareBar.Width,
            _shareBar.Height,
            scale.M11,
            scale.M22,
            work,
            monitorWork,
            10);
        // Physical bar size, used only for the log line; e.g. a 400x48 bar at 150% scale is
        // 600x72.
        int barWidth = (int)Math.Ceiling(_shareBar.Width * scale.M11);
        int barHeight = (int)Math.Ceiling(_shareBar.Height * scale.M22);
        _shareBar.PositionPhysical(left, top);
        if (_annotating)
        {
            _annotToolbar?.PositionAboveWindow(_shareBar);
        }
        NordeLixLog.D($"share bar: 定位 frame={_shareFrame.X},{_shareFrame.Y} {_shareFrame.Width}x{_shareFrame.Height} bar={barWidth}x{barHeight} at={left},{top}");
    }

    /// <summary>
    /// Reads a visual's DIP-to-device transform; returns false with an identity matrix when there
    /// is no window yet or the scale is near zero.
    /// </summary>
    private static bool TryDeviceScale(Visual visual, out Matrix scale)
    {
        if (PresentationSource.FromVisual(visual) is HwndSource source && source.CompositionTarget is not null)
        {
            scale = source.CompositionTarget.TransformToDevice;
            return scale.M11 > 0.0001 && scale.M22 > 0.0001;
        }
        scale = Matrix.Identity;
        return false;
    }

    /// <summary>
    /// Follows the shared window during a window share; a null frame means the window is gone,
    /// which hides every share window until a frame comes back.
    /// </summary>
    private void OnShareWindowFrame(Int32Rect? frame)
    {
        if (!_localSharing || !_windowShare)
        {
            return;
        }
        if (frame is null)
        {
            _shareWindowMissing = true;
            try { _shareBrackets?.Hide(); } catch { }
            try { _annotOverlay?.HideOverlay(); } catch { }
            try { _annotToolbar?.Hide(); } catch { }
            try { _videoDock?.HideDock(); } catch { }
            try { _liveOverlay?.SetVisible(false); } catch { }
            HideShareDanmaku();
            return;
        }
        // The new frame is stored before the repositioning calls, since each of them reads
        // _shareFrame.
        _shareWindowMissing = false;
        _shareFrame = frame.Value;
        _shareBrackets?.ShowAtPhysical(frame.Value.X, frame.Value.Y, frame.Value.Width, frame.Value.Height);
        _annotOverlay?.ShowAtPhysical(frame.Value.X, frame.Value.Y, frame.Value.Width, frame.Value.Height);
        if (_annotating)
        {
            _annotToolbar?.Show();
        }
        // Keeps the annotation canvas the same size as the shared window.
        _annotation?.OnVideoSizeChanged(frame.Value.Width, frame.Value.Height);
        RecenterShareBar();
        PositionMeetingChatWindow();
        RepositionShareDock();
        UpdateLiveOverlayPosition();
    }

    /// <summary>
    /// Shows at most one capture-problem toast per 10 seconds; issues within that window are
    /// dropped, not queued.
    /// </summary>
    private void OnShareHealth(string issue)
    {
        if (!_localSharing)
        {
            return;
        }
        long now = Environment.TickCount64;
        if (now - _lastShareHealthToastAt < 10_000)
        {
            return;
        }
        _lastShareHealthToastAt = now;
        Toast("屏幕共享采集异常,已自动恢复:" + issue);
    }

    /// <summary>
    /// Tears down the share UI in order: the dock returns to the meeting window, child windows
    /// detach, annotation stops before its overlay closes, then all windows close. Each step is
    /// wrapped on its own so one failure does not skip the rest.
    /// </summary>
    private void UninstallAnnotationOverlay()
    {
        try { _videoDock?.AttachToMeeting(this); } catch { }
        try { _annotToolbar?.Detach(); } catch { }
        try { _shareBar?.Detach(); } catch { }
        try { _shareBrackets?.Close(); } catch { }
        try { _annotOverlay?.HideOverlay(); } catch { }
        try { _annotToolbar?.Hide(); } catch { }
        try { _shareBar?.HideOverlay(); } catch { }
        try { _annotation?.Stop(); } catch { }
        try { _annotOverlay?.Close(); } catch { }
        try { _annotToolbar?.Close(); } catch { }
        try { _shareBar?.Close(); } catch { }
        try { _videoDock?.HideDock(); } catch { }
        HideShareDanmaku();
        _annotation = null;
        _annotOverlay = null;
        _annotToolbar = null;
        _shareBar = null;
        _shareBrackets = null;
        _windowShare = false;
        // Fields go back to their defaults; the empty frame makes RecenterShareBar and
        // UpdateLiveOverlayPosition return early until a new share sets one.
        _captureRegion = true;
        _shareFrame = default;
        _shareWindowMissing = false;
        _annotating = false;
        AnnotateCell.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sharing: minimize the meeting window once so it does not cover the shared content.
    /// The user can restore it any time.
    /// </summary>
    private void MinimizeForShare()
    {
        // Re-shares must not clobber the recorded pre-share state: only record/minimize once per share.
        if (_minimizedForShare || _leaving)
        {
            return;
        }
        _minimizedForShare = true;
        // Records whether the user had already minimized, so RestoreAfterShare does not bring back
        // a window the user hid.
        _wasMinimizedBeforeShare = WindowState == WindowState.Minimized;
        _liveOverlay?.SetFloating(true);
        UpdateShareDanmaku();
        // The video dock moves to the share anchor window before the meeting window is minimized.
        _videoDock?.AttachToShare(ShareAnchorWindow());
        if (!_wasMinimizedBeforeShare)
        {
            _windowStateBeforeShare = WindowState;
            WindowState = WindowState.Minimized;
            NordeLixLog.D("meeting share: 会议室窗口已自动最小化(不遮挡共享内容)");
        }
        ReportVisibilitySoon();
    }

    /// <summary>
    /// Hides the share-layer comments on every call, even when this share never minimized the
    /// window.
    /// </summary>
    private void RestoreAfterShare()
    {
        HideShareDanmaku();
        if (!_minimizedForShare)
        {
            return;
        }
        _minimizedForShare = false;
        // While leaving, clears the flags but does not restore or activate the window.
        if (_leaving)
        {
            _wasMinimizedBeforeShare = false;
            return;
        }
        // Restores only if the window is still minimized and was not before the share; if the user
        // already restored it, nothing changes.
        if (WindowState == WindowState.Minimized && !_wasMinimizedBeforeShare)
        {
            WindowState = _windowStateBeforeShare;
            if (IsVisible)
            {
                Activate();
            }
            NordeLixLog.D("meeting share: 会议室窗口已恢复");
        }
        _wasMinimizedBeforeShare = false;
        // Minimize/restore is asynchronous: reposition the floating windows once layout has settled.
        ReportVisibilitySoon();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_leaving)
            {
                return;
            }
            UpdateLiveOverlayPosition();
            UpdateLiveOverlayVisibility();
            RepositionShareDock();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Runs an immediate repositioning pass after a share ends; RestoreAfterShare also queues a
    /// second pass for after the restore has settled.
    /// </summary>
    private void FinishLocalShareUi()
    {
        RestoreAfterShare();
        RepositionShareDock();
        UpdateLiveOverlayPosition();
        UpdateLiveOverlayVisibility();
        ReportVisibilitySoon();
    }

    private void OnAnnotateClick(object sender, RoutedEventArgs e)
    {
        SetAnnotationEnabled(!_annotating);
    }

    /// <summary>
    /// The overlay takes mouse input only while annotating with a tool selected; with no tool,
    /// clicks pass through to the shared content.
    /// </summary>
    private void UpdateOverlayInteraction()
    {
        if (_annotOverlay is null)
        {
            return;
        }
        var currentTool = _annotToolbar?.CurrentTool ?? AnnotationTool.Pointer;
        bool clickThrough = !_annotating || currentTool == AnnotationTool.Pointer;
        _annotOverlay.SetClickThrough(clickThrough);
    }

    /// <summary>
    /// Does nothing without an annotation overlay, which covers shares where annotation was not
    /// allowed or could not start.
    /// </summary>
    private void SetAnnotationEnabled(bool on)
    {
        if (_annotOverlay is null)
        {
            return;
        }
        _annotating = on;
        UpdateOverlayInteraction();
        _shareBar?.SetAnnotateState(_annotation is not null, on);
        AnnotateButton.Content = on ? "结束标注" : "标注";
        AnnotateLabel.Text = on ? "结束标注" : "标注";
        if (on)
        {
            // Falls back to the Pen tool when there is no toolbar to ask.
            _annotation?.SetTool(_annotToolbar?.CurrentTool ?? AnnotationTool.Pen);
            _annotToolbar?.Show();
            if (_shareBar is not null)
            {
                _annotToolbar?.PositionAboveWindow(_shareBar);
            }
        }
        else
        {
            // Turning annotation off also clears every stroke on screen.
            _annotation?.Clear();
            _annotToolbar?.Hide();
            _annotOverlay.RestoreNoActivate();
        }
    }

    /// <summary>
    /// Sizes the remote-share host to fit the layer at the source aspect. E.g. a 1600x900 layer
    /// with aspect 4:3 gives min(1600, 1200) = 1200 wide, 900 high; with aspect 21:9 it gives 1600
    /// wide, about 686 high.
    /// </summary>
    private void FitScreenHost()
    {
        if (_localSharing)
        {
            return;
        }
        double w = ScreenLayer.ActualWidth;
        double h = ScreenLayer.ActualHeight;
        // Skips until layout has run and the source aspect is known.
        if (w <= 0 || h <= 0 || _screenAspect <= 0)
        {
            return;
        }
        // Fit-inside the letterbox area while preserving source aspect, so scaling is proportional
        // (anisotropic non-uniform scaling would squash/stretch the video even at 1:1 zoom).
        double fitW = Math.Min(w, h * _screenAspect);
        ScreenHost.Width = fitW;
        ScreenHost.Height = fitW / _screenAspect;
        ScreenHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        ScreenHost.VerticalAlignment = System.Windows.VerticalAlignment.Center;
    }

    /// <summary>
    /// Handles pointer input from the player only while viewing someone else's share; during a
    /// local share or with no active remote screen it is ignored.
    /// </summary>
    private void OnScreenPointerInput(VideoPointerEvent ev)
    {
        if (_localSharing || _activeScreenIdentity.Length == 0 || ScreenLayer.Visibility != Visibility.Visible)
        {
            return;
        }
        switch (ev.Kind)
        {
            case VideoPointerKind.Wheel:
                HandleShareWheel(ev);
                break;
            case VideoPointerKind.LeftDown:
                OnSharePointerDown(ev);
                break;
            case VideoPointerKind.Move:
                OnSharePointerMove(ev);
                break;
            case VideoPointerKind.LeftUp:
                OnSharePointerUp();
                break;
        }
    }

    // Keyboard modifiers are not carried by Flyleaf injection events; modifier wheel gestures
    // enter through this WPF preview instead.
    private void OnWindowPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_localSharing || _activeScreenIdentity.Length == 0 || ScreenLayer.Visibility != Visibility.Visible)
        {
            return;
        }
        if (ScreenHost.ActualWidth <= 0 || ScreenHost.ActualHeight <= 0)
        {
            return;
        }
        // Wheel events outside the host are left unhandled, so they still reach the rest of the
        // window.
        System.Windows.Point p = e.GetPosition(ScreenHost);
        if (p.X < 0 || p.Y < 0 || p.X > ScreenHost.ActualWidth || p.Y > ScreenHost.ActualHeight)
        {
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(ScreenHost);
        var ev = new VideoPointerEvent
        {
            Kind = VideoPointerKind.Wheel,
            X = (int)Math.Round(p.X * dpi.DpiScaleX),
            Y = (int)Math.Round(p.Y * dpi.DpiScaleY),
            WheelDelta = e.Delta,
            Control = (Keyboard.Modifiers & ModifierKeys.Control) != 0,
            Shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0,
            ClientWidth = (int)Math.Round(ScreenHost.ActualWidth * dpi.DpiScaleX),
            ClientHeight = (int)Math.Round(ScreenHost.ActualHeight * dpi.DpiScaleY),
        };
        // Marks the event handled only when it zoomed or panned, so a plain wheel at 1x still
        // scrolls whatever lies under the pointer.
        if (HandleShareWheel(ev))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns whether the wheel changed zoom or pan. Deltas are in 120-unit notches: Ctrl zooms
    /// around the pointer by 1.25 per notch, so one notch up gives 1.25 and one down 0.8.
    /// </summary>
    private bool HandleShareWheel(VideoPointerEvent ev)
    {
        if (ev.WheelDelta == 0)
        {
            return false;
        }
        double notches = ev.WheelDelta / 120.0;
        if (ev.Control)
        {
            double factor = Math.Pow(1.25, notches);
            var zoomed = ShareZoomLogic.ZoomAt(_screenZoom, _screenPanX, _screenPanY, ev.X, ev.Y, ev.ClientWidth, ev.ClientHeight, factor);
            ApplyShareZoom(zoomed.Zoom, zoomed.PanX, zoomed.PanY);
            return true;
        }
        // Without Ctrl the wheel pans only when zoomed past 1x; at 1x it is not consumed.
        if (_screenZoom <= 1.001)
        {
            return false;
        }
        // Pans 80 pixels per notch; e.g. a delta of -240 gives a step of -160. Shift pans sideways
        // with the sign reversed, otherwise vertically.
        double step = 80.0 * notches;
        if (ev.Shift)
        {
            ApplyShareZoom(_screenZoom, _screenPanX - step, _screenPanY);
        }
        else
        {
            ApplyShareZoom(_screenZoom, _screenPanX, _screenPanY + step);
        }
        return true;
    }

    private void OnSharePointerDown(VideoPointerEvent ev)
    {
        // A true double-click toggles: reset when zoomed, otherwise 2x centred on the click point.
        if (ev.DoubleClick)
        {
            if (_screenZoom > 1.001)
            {
                ResetShareZoom();
            }
            else
            {
                var zoomed = ShareZoomLogic.ZoomAt(_screenZoom, _screenPanX, _screenPanY, ev.X, ev.Y, ev.ClientWidth, ev.ClientHeight, 2.0);
                ApplyShareZoom(zoomed.Zoom, zoomed.PanX, zoomed.PanY);
            }
            // Clearing the last click time keeps a following click from pairing into another
            // double-click.
            _lastShareClickMs = -1;
            _shareDragging = false;
            return;
        }
        long now = Environment.TickCount64;
        // Also detects a double-click from the time and position of this press against the
        // previous one; a returned zoom different from the current zoom means a toggle happened.
        double tapNow = ShareZoomLogic.DoubleClickToggles(_screenZoom, 1, now, _lastShareClickMs, ev.X, ev.Y, _lastShareClickX, _lastShareClickY);
        if (Math.Abs(tapNow - _screenZoom) > 1e-9)
        {
            if (tapNow <= 1.001)
            {
                ResetShareZoom();
            }
            else
            {
                // Passes the ratio to the target zoom as the factor, since ZoomAt multiplies the
                // current zoom.
                var zoomed = ShareZoomLogic.ZoomAt(_screenZoom, _screenPanX, _screenPanY, ev.X, ev.Y, ev.ClientWidth, ev.ClientHeight, tapNow / _screenZoom);
                ApplyShareZoom(zoomed.Zoom, zoomed.PanX, zoomed.PanY);
            }
            _lastShareClickMs = -1;
            _shareDragging = false;
            return;
        }
        _lastShareClickMs = now;
        _lastShareClickX = ev.X;
        _lastShareClickY = ev.Y;
        _shareDragStartX = ev.X;
        _shareDragStartY = ev.Y;
        _shareDragPanX = _screenPanX;
        _shareDragPanY = _screenPanY;
        _shareDragMoved = false;
        // Records this press for double-click pairing and drag; dragging starts only when zoomed,
        // since at 1x there is nothing to pan.
        _shareDragging = _screenZoom > 1.001;
    }

    private void OnSharePointerMove(VideoPointerEvent ev)
    {
        // If the button is no longer down but no release was seen, the drag is dropped.
        if (_shareDragging && !ev.LeftButton)
        {
            _shareDragging = false;
            _shareDragMoved = false;
            _lastShareClickMs = -1;
            return;
        }
        if (!_shareDragging)
        {
            return;
        }
        int dx = ev.X - _shareDragStartX;
        int dy = ev.Y - _shareDragStartY;
        // A 4-pixel dead zone on each axis keeps small jitter from panning; e.g. from (100,100),
        // (103,102) is ignored but (110,100) pans by 10.
        if (!_shareDragMoved && Math.Abs(dx) < 4 && Math.Abs(dy) < 4)
        {
            return;
        }
        _shareDragMoved = true;
        // Pan is measured from the values at press time, not added per move, so repeated moves do
        // not pile up offsets.
        ApplyShareZoom(_screenZoom, _shareDragPanX + dx, _shareDragPanY + dy);
    }

    private void OnSharePointerUp()
    {
        _shareDragging = false;
        if (_shareDragMoved)
        {
            // The drag consumed this gesture; the next click must not pair with the press that started it.
            _lastShareClickMs = -1;
        }
        _shareDragMoved = false;
    }

    /// <summary>
    /// Clamps zoom first and then clamps pan against that zoom and the host's device-pixel size, so
    /// stored values always hold the clamped pair the engine receives.
    /// </summary>
    private void ApplyShareZoom(double zoom, double panX, double panY)
    {
        double clamped = ShareZoomLogic.ClampZoom(zoom);
        // Clamp against the visible client area.
        var (hostWidth, hostHeight) = ScreenClientPixels();
        var pan = ShareZoomLogic.ClampPan(clamped, hostWidth, hostHeight, panX, panY);
        _screenZoom = clamped;
        _screenPanX = pan.PanX;
        _screenPanY = pan.PanY;
        _engine?.SetScreenZoom(_screenZoom, _screenPanX, _screenPanY);
        UpdateShareZoomPill();
        if (_screenZoom > 1.001)
        {
            ShowShareZoomHint();
        }
    }

    /// <summary>
    /// After a relayout keeps the current zoom but clamps pan to the new host size; skipped at 1x
    /// or before the host has a size.
    /// </summary>
    private void ReapplyShareZoom()
    {
        if (_screenZoom <= 1.001)
        {
            return;
        }
        var (hostWidth, hostHeight) = ScreenClientPixels();
        if (hostWidth <= 0 || hostHeight <= 0)
        {
            return;
        }
        // Pan may be clamped by the new bounds after relayout.
        var pan = ShareZoomLogic.ClampPan(_screenZoom, hostWidth, hostHeight, _screenPanX, _screenPanY);
        _screenPanX = pan.PanX;
        _screenPanY = pan.PanY;
        _engine?.SetScreenZoom(_screenZoom, _screenPanX, _screenPanY);
    }

    /// <summary>
    /// Returns to 1x with no pan and also drops any drag and double-click pairing in progress.
    /// </summary>
    private void ResetShareZoom()
    {
        _screenZoom = 1.0;
        _screenPanX = 0;
        _screenPanY = 0;
        _shareDragging = false;
        _shareDragMoved = false;
        _lastShareClickMs = -1;
        _engine?.SetScreenZoom(1.0, 0, 0);
        UpdateShareZoomPill();
    }

    private void UpdateShareZoomPill()
    {
        // Capability off: keep the reset pill hidden regardless of current zoom state.
        if (!_capabilities.ShareZoom)
        {
            ShareZoomResetButton.Visibility = Visibility.Collapsed;
            return;
        }
        // The pill needs zoom above 1.01, a little stricter than the 1.001 used for panning, and
        // shows the rounded percent, e.g. 1.25 as 125%.
        bool show = !_localSharing && _activeScreenIdentity.Length > 0 && _screenZoom > 1.01;
        ShareZoomResetButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            ShareZoomResetText.Text = $"{(int)Math.Round(_screenZoom * 100)}%";
        }
    }

    /// <summary>
    /// Host size in device pixels, or (0,0) before layout.
    /// </summary>
    private (double Width, double Height) ScreenClientPixels()
    {
        if (ScreenHost.ActualWidth <= 0 || ScreenHost.ActualHeight <= 0)
        {
            return (0, 0);
        }
        var dpi = VisualTreeHelper.GetDpi(ScreenHost);
        return (ScreenHost.ActualWidth * dpi.DpiScaleX, ScreenHost.ActualHeight * dpi.DpiScaleY);
    }

    /// <summary>
    /// The flag is never cleared in these methods, so the hint toast appears at most once.
    /// </summary>
    private void ShowShareZoomHint()
    {
        if (_shareZoomHintShown)
        {
            return;
        }
        _shareZoomHintShown = true;
        Toast("Ctrl+滚轮缩放 · 拖动查看细节 · 双击放大");
    }

    private void OnResetShareZoomClick(object sender, RoutedEventArgs e)
    {
        ResetShareZoom();
    }
}
