/*
 * During a screen share, the host gets a set of floating windows laid over the shared area: a
 * transparent annotation overlay, a tool palette, a meeting control bar, a class info strip and a
 * video dock. InstallScreenOverlay builds them lazily and makes the overlay their owner. It then
 * places them against the share frame and rebinds the camera videos into the dock tiles, retrying
 * until their handles exist. Afterwards SetOverlayVisible, UpdateToolbarVisibility and
 * UpdateOverlayInteraction read the shared flags _overlayVisible, _sharedWindowMissing and
 * _annotating to decide what is shown and whether mouse input passes through.
 * TeardownScreenOverlay closes the bar and the strip, hands the videos back to the member wall and
 * lifts the capture exclusion on the classroom window.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BrivoDor.Overlay;
using MessageBox = BrivoDor.UI.PureMessageBox;
using NordeLix;
using LkCore;
using BrivoDor.UI;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
namespace BrivoDor;

public partial class ClassroomWindow
{
    /// <summary>
    /// Builds each window only when it is still null, so repeated calls keep the existing windows
    /// and never subscribe a handler twice. Only the host gets these windows. If the annotation
    /// view cannot be created, the method returns before building any of the other windows.
    /// </summary>
    private void BuildOverlayWindowsIfNeeded()
    {
        if (Role != Role.Host) return;
        if (_overlayWindow == null)
        {
            var ann = _annotationService?.CreateOverlayView() as AnnotationOverlay;
            if (ann == null) return;
            _overlayWindow = new AnnotationOverlayWindow(ann);
            _annotationOverlay = ann;
        }

        if (_toolbarWindow == null)
        {
            _toolbarWindow = new FloatingToolbarWindow();
            // Text input needs a focusable overlay. The overlay is activated only for the text
            // tool while annotating, and any other tool puts it back into non-activating mode.
            _toolbarWindow.ToolChanged += tool =>
            {
                _annotationService?.SetTool(tool);
                UpdateOverlayInteraction();
                if (tool == AnnotationTool.Text && _annotating)
                    _overlayWindow?.ActivateForTextInput();
                else if (tool != AnnotationTool.Text)
                    _overlayWindow?.RestoreNoActivate();
            };
            _toolbarWindow.ColorChanged += c => _annotationService?.SetColor(c);
            _toolbarWindow.StrokeWidthChanged += w => _annotationService?.SetStrokeWidth(w);
            // One toggle updates three copies of the permission: the field, the service and the
            // dock menu check, which keeps them in agreement.
            _toolbarWindow.AllowParticipantToggled += allowed =>
            {
                _allowParticipantAnnotMenu = allowed;
                _annotationService?.SetAllowRemoteEdit(allowed);
                Stage.Dock.SetAllowAnnotationChecked(allowed);
            };
            _toolbarWindow.UndoRequested += () => _annotationService?.Undo();
            _toolbarWindow.RedoRequested += () => _annotationService?.Redo();
            _toolbarWindow.ClearRequested += () => _annotationService?.Clear();
            _toolbarWindow.DeleteSelectedRequested += () => _annotationService?.DeleteSelected();
            _toolbarWindow.CloseRequested += () => SetAnnotationEnabled(false);
        }
        if (_shareVideosWindow == null)
        {
            var win = new BrivoDor.Meeting.MeetingVideoDockWindow(BrivoDor.Overlay.RoomShareDockKind.Classroom);
            // Binding is queued with BeginInvoke, so it runs after this handler returns, when the
            // tile host may already have its window handle.
            win.TileHostReady += (identity, host) =>
            {
                _shareDockHosts[identity] = host;
                Dispatcher.BeginInvoke(new Action(BindVideosToShareUiIfReady));
            };
            win.TileHostReleased += (identity, host) =>
            {
                // Removes the entry only if it still holds this same host instance, so a late
                // release of an old host cannot drop a newer host registered under the same
                // identity.
                if (_shareDockHosts.TryGetValue(identity, out var cur) && ReferenceEquals(cur, host))
                    _shareDockHosts.Remove(identity);
            };
            win.CollapsedChanged += () =>
            {
                _shareVideosCollapsed = win.Collapsed;
                SyncShareVideosOverlays();
                SyncInteractiveVideoStreams();
                // 重新展开时把卡片拉回共享区
                if (!win.Collapsed && _overlayVisible && !_sharedWindowMissing)
                    ShowShareVideosPanel();
            };
            _shareVideosWindow = win;
            SyncShareVideosOverlays();
        }

        if (_shareControlBarWindow == null)
        {
            // Switch-camera visibility comes from HasMultipleCameras, both in the options and in
            // the setter below.
            var bar = new RoomShareBarWindow(new RoomShareBarWindow.Options(
                ChatEntry: true,
                ChatLabel: "消息",
                MembersEntry: true,
                MoreEntry: true,
                HandEntry: true,
                HandLabel: "参会者举手",
                MoreOpensMenu: true,
                ShowSwitchCameraInMenu: HasMultipleCameras(),
                ShowVirtualBgInMenu: true,
                ShowInviteInMenu: CanInvite,
                LeaveLabel: "结束",
                InitialShareLabel: "共享屏幕"));
            bar.SetSwitchCameraVisible(HasMultipleCameras());
            // Most bar events call the main window's own handlers with this window as sender, so
            // the bar and the main buttons share one code path.
            bar.MicToggled += () => OnMicToggled(this, new RoutedEventArgs());
            bar.CameraToggled += () => OnCameraToggled(this, new RoutedEventArgs());
            bar.SwitchRequested += () => OnSwitchCamera(this, new RoutedEventArgs());
            bar.ShareToggled += () => OnScreenShareToggled(this, new RoutedEventArgs());
            bar.AnnotateToggled += () => OnAnnotationToggled(this, new RoutedEventArgs());
            bar.ChatClicked += () => OnChatClick(this, new RoutedEventArgs());
            bar.MembersClicked += () => OnMembersClick(this, new RoutedEventArgs());
            bar.HandToggled += () => OnHandToggled(this, new RoutedEventArgs());
            bar.SettingsClicked += () => OnSettingsClick(this, new RoutedEventArgs());
            bar.VirtualBgPicked += (id, name) => ApplyVirtualBackground(id, name);
            bar.InviteRequested += () => OnMoreInvite(this, new RoutedEventArgs());
            bar.SetVirtualBg(_virtualBg);
            bar.SetVirtualBgVisible(true);
            bar.SetInviteAvailable(CanInvite);
            bar.LeaveClicked += () => OnLeaveClick(this, new RoutedEventArgs());
            bar.UserDragged += () =>
            {
                // The offset is stored in DIPs relative to the overlay's top-left. Example:
                // overlay at (100,50) and bar dragged to (400,700) gives offset (300,650), and
                // PositionShareControlBar then keeps that spacing.
                if (_overlayWindow == null || _shareControlBarWindow == null) return;
                _shareControlUserMoved = true;
                _shareControlDragOffset = new System.Windows.Point(
                    _shareControlBarWindow.Left - _overlayWindow.Left,
                    _shareControlBarWindow.Top - _overlayWindow.Top);
                NordeLixLog.D($"overlay: 共享控制栏已拖动 offset={_shareControlDragOffset}");
                if (_chatPanelVisible && _chatPanelShareDetached)
                    PositionChatPanelForShare();
            };
            _shareControlBarWindow = bar;
            // The bar is positioned first because PositionToolbarWindow places the palette
            // relative to the bar's Top and Left.
            bar.BarResized += () => { PositionShareControlBar(); PositionToolbarWindow(); };
            // The bar can be created after chat, member and hand states have already changed, so
            // its initial state is copied in here.
            bar.SetChatUnread(_chatUnread);
            bar.SetChatActive(_chatPanelVisible && _panelTab == BrivoDor.UI.PanelTab.Messages);
            bar.SetMembersActive(_chatPanelVisible && _panelTab == BrivoDor.UI.PanelTab.Members);
            bar.SetHandRaised(_remoteHandRaised);
        }

        if (_classInfoHudWindow == null)
        {
            var hud = new ClassInfoHudWindow();
            hud.SetDurationText(ElapsedText());
            hud.SetParticipantCount(_onlineParticipantCount);
            // Re-centres the strip whenever its content width changes, because
            // PositionClassInfoHud centres on the current Width.
            hud.ContentWidthChanged += PositionClassInfoHud;
            _classInfoHudWindow = hud;
        }
    }

    private void SyncShareControlBar()
    {
        if (_shareControlBarWindow == null) return;
        // The bar copies the labels of the main window's buttons. Each fallback applies when that
        // button's Content is not a string.
        _shareControlBarWindow.SyncStates(
            MicButton.Content as string ?? "静音麦克风",
            CameraButton.Content as string ?? "打开摄像头",
            ShareButton.Content as string ?? "屏幕共享",
            AnnotationButton.Content as string ?? "标注");
        ApplySpeakingVisuals();
    }

    /// <summary>两端视频一起重绑到共享画面叠加窗口。</summary>
    private void BindVideosToShareUiIfReady()
    {
        // The local tile is always required. The remote tile is required only when _remoteUid is
        // non-zero, so with no remote peer the local video binds alone.
        if (Role != Role.Host || !_screenSharing || _shareVideosWindow == null) return;
        var localHost = _shareDockHosts.TryGetValue(ShareDockLocal, out var lh) ? lh : null;
        var remoteHost = _shareDockHosts.TryGetValue(ShareDockRemote, out var rh) ? rh : null;
        if (localHost == null || localHost.Handle == System.IntPtr.Zero
            || (_remoteUid != 0 && (remoteHost == null || remoteHost.Handle == System.IntPtr.Zero)))
        {
            // Retries at most 8 times at ContextIdle priority, which lets layout create the
            // handles between attempts. After the eighth failure it logs and stops, and the panel
            // stays unbound until a caller resets the counter and tries again.
            if (_shareVideoBindRetries < 8)
            {
                _shareVideoBindRetries++;
                Dispatcher.BeginInvoke(new Action(BindVideosToShareUiIfReady),
                    System.Windows.Threading.DispatcherPriority.ContextIdle);
                NordeLixLog.D($"overlay: 视频 HWND 未就绪,第 {_shareVideoBindRetries} 次重试绑定");
                return;
            }
            NordeLixLog.D("overlay: 视频 HWND 始终未就绪,放弃重绑(面板可能黑屏)");
            return;
        }
        // Reset on success so the next fresh attempt gets the full 8 retries.
        _shareVideoBindRetries = 0;
        _engine?.SetupLocalVideo(localHost.Handle);
        if (_remoteUid != 0 && remoteHost != null) _engine?.SetupRemoteVideo(remoteHost.Handle, _remoteUid);
        UpdateCameraOffOverlays();
        NordeLixLog.D("overlay: 双端视频已重绑到共享画面叠加窗口");
        LogShareVideoHostState();
    }

    private void LogShareVideoHostState()
    {
        if (_shareVideosWindow == null) return;
        var dock = new System.Windows.Interop.WindowInteropHelper(_shareVideosWindow).Handle;
        void DumpHost(string name, IntPtr parent, IntPtr host)
        {
            var r = default(Win32.RECT);
            // A missing host passes IntPtr.Zero. The call then fails and r keeps its default zero
            // values, so the log shows an empty rect.
            Win32.GetWindowRect(host, ref r);
            NordeLixLog.D($"overlay: {name}视频 hwnd=0x{host.ToInt64():X} visible={Win32.IsWindowVisible(host)} " +
                          $"rect={r.Left},{r.Top},{r.Right},{r.Bottom} size={r.Width}x{r.Height}");
        }
        var localHost = _shareDockHosts.TryGetValue(ShareDockLocal, out var lh) ? lh : null;
        var remoteHost = _shareDockHosts.TryGetValue(ShareDockRemote, out var rh) ? rh : null;
        DumpHost(ShareDockLocal, dock, localHost?.Handle ?? System.IntPtr.Zero);
        DumpHost(ShareDockRemote, dock, remoteHost?.Handle ?? System.IntPtr.Zero);
        NordeLixLog.D($"overlay: 视频面板窗口 hwnd=0x{dock.ToInt64():X} visible={Win32.IsWindowVisible(dock)} " +
                      $"size={_shareVideosWindow.Width}x{_shareVideosWindow.Height} at={_shareVideosWindow.Left},{_shareVideosWindow.Top}");
    }

    /// <summary>诊断：转储视频面板 / owner 覆盖层 / 工具条的 HWND 样式、矩形、可见性。</summary>
    private void DumpPanelState(string tag)
    {
        // Logs nothing until the dock window has a handle. The overlay's handle is optional and is
        // logged as zero when absent.
        if (_shareVideosWindow == null) return;
        var dock = new System.Windows.Interop.WindowInteropHelper(_shareVideosWindow).Handle;
        if (dock == IntPtr.Zero) return;
        var ownerHwnd = _overlayWindow == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(_overlayWindow).Handle;

        // Raw style and extended style bits are printed in hex, beside the WPF IsVisible and
        // Opacity values, so the native and WPF views can be compared.
        long style = Win32.GetWindowLong(dock, Win32.GWL_STYLE);
        long ex = Win32.GetWindowLong(dock, Win32.GWL_EXSTYLE);
        var rc = default(Win32.RECT);
        Win32.GetWindowRect(dock, ref rc);
        NordeLixLog.D($"overlay: [{tag}] 面板 hwnd=0x{dock.ToInt64():X} visible={Win32.IsWindowVisible(dock)} " +
                      $"style=0x{style:X8} ex=0x{ex:X8} rect={rc.Left},{rc.Top},{rc.Right},{rc.Bottom} " +
                      $"wpfVisible={_shareVideosWindow.IsVisible} wpfOp={_shareVideosWindow.Opacity} " +
                      $"owner=0x{ownerHwnd.ToInt64():X} ownerVisible={(ownerHwnd != IntPtr.Zero && Win32.IsWindowVisible(ownerHwnd))}");

        if (_overlayWindow != null && ownerHwnd != IntPtr.Zero)
        {
            long os = Win32.GetWindowLong(ownerHwnd, Win32.GWL_STYLE);
            var ro = default(Win32.RECT);
            Win32.GetWindowRect(ownerHwnd, ref ro);
            NordeLixLog.D($"overlay: [{tag}] 覆盖层 hwnd=0x{ownerHwnd.ToInt64():X} style=0x{os:X8} " +
                          $"rect={ro.Left},{ro.Top},{ro.Right},{ro.Bottom} wpfVisible={_overlayWindow.IsVisible} wpfOp={_overlayWindow.Opacity}");
        }
        if (_toolbarWindow != null)
        {
            var tb = new System.Windows.Interop.WindowInteropHelper(_toolbarWindow).Handle;
            long ts = Win32.GetWindowLong(tb, Win32.GWL_STYLE);
            NordeLixLog.D($"overlay: [{tag}] 工具条 hwnd=0x{tb.ToInt64():X} visible={Win32.IsWindowVisible(tb)} " +
                          $"style=0x{ts:X8} wpfVisible={_toolbarWindow.IsVisible}");
        }
    }

    private void InstallScreenOverlay(Win32.RECT frame, bool showBrackets, bool excludeClassroomWindow)
    {
        BuildOverlayWindowsIfNeeded();
        if (_overlayWindow == null || _toolbarWindow == null) return;

        // The overlay is shown at the physical frame right away, but it stays transparent and
        // click-through (set below) until SetOverlayVisible shows it.
        _overlayWindow.ShowAtPhysical(frame.Left, frame.Top, frame.Width, frame.Height);
        _overlayWindow.SetBracketsVisible(showBrackets);
        // Owners are set only while unset. As owned windows, the palette, bar and strip stay above
        // the overlay in Z order.
        if (_toolbarWindow.Owner == null)
            _toolbarWindow.Owner = _overlayWindow;
        if (_shareControlBarWindow != null && _shareControlBarWindow.Owner == null)
            _shareControlBarWindow.Owner = _overlayWindow;
        if (_classInfoHudWindow != null && _classInfoHudWindow.Owner == null)
            _classInfoHudWindow.Owner = _overlayWindow;
        _shareVideosWindow?.AttachToShare(_overlayWindow);
        // Stores the frame so later dock positioning and ShowShareVideosPanel can reuse it. The
        // dock's collapse state is reset for the new share.
        _lastShareFrame = frame.ToInt32Rect();
        _shareVideosCollapsed = false;
        _shareVideosWindow?.ResetForNewShare();
        if (_lastShareFrame is { } rawRect)
            _shareVideosWindow?.PositionAt(rawRect);
        // Positioning is queued because each Position method returns early while the target window
        // still has zero size. Running after the current work gives layout a chance to size them.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PositionShareControlBar();
            PositionToolbarWindow();
            PositionShareVideosDock();
            PositionClassInfoHud();
            SyncShareControlBar();
        }));
        BindVideosToShareUiIfReady();
        // The debug path shows the panel at once and dumps state now and 3 seconds later. The
        // timer stops itself on its first tick, so it fires only once.
        if (LaunchArgs.PanelDebug)
        {
            ShowShareVideosPanel();
            DumpPanelState("panelDebug 显示面板后");
            var t = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(3) };
            t.Tick += (_, _) => { t.Stop(); DumpPanelState("panelDebug +3s"); };
            t.Start();
        }

        // Resets the per-share state so that visibility, annotation and drag offsets from an
        // earlier share do not carry over.
        _overlayWindow.SetClickThrough(true);
        _overlayWindow.Opacity = 0;
        _sharedWindowMissing = false;
        _overlayVisible = false;
        _annotating = false;
        _shareControlUserMoved = false;
        _shareControlDragOffset = default;
        _chatPanelUserMoved = false;
        _chatPanelDragOffset = null;
        if (excludeClassroomWindow)
            SetClassroomWindowCaptureExcluded(true);
        StartHostAnnotation();
        NordeLixLog.D($"overlay: 覆盖层安装 frame={frame.ToInt32Rect()} brackets={showBrackets}");
    }

    private void PositionShareControlBar()
    {
        if (_overlayWindow == null || _shareControlBarWindow == null) return;
        // First flag: width below 960 or height below 640. Second flag: width below 640 or height
        // below 420. Example: an 800x700 overlay gives true and false.
        _shareControlBarWindow.SetCompact(
            _overlayWindow.Width < 960 || _overlayWindow.Height < 640,
            _overlayWindow.Width < 640 || _overlayWindow.Height < 420);
        // Returns while the bar has no size yet. The queued call in InstallScreenOverlay or
        // BarResized repeats the positioning later.
        if (_shareControlBarWindow.Width <= 0 || _shareControlBarWindow.Height <= 0) return;
        var barWDip = _shareControlBarWindow.Width;
        var barHDip = _shareControlBarWindow.Height;
        if (_shareControlUserMoved)
        {
            _shareControlBarWindow.Left = _overlayWindow.Left + _shareControlDragOffset.X;
            _shareControlBarWindow.Top = _overlayWindow.Top + _shareControlDragOffset.Y;
        }
        else
        {
            // 逻辑点 → 物理像素;控制栏窗口取不到 DPI 缩放时退回覆盖层的。
            var dpi = ShareStageGeometry.DeviceScale(_shareControlBarWindow);
            // An identity matrix means the bar's DPI scale could not be read, so the overlay's
            // scale is used instead.
            if (dpi == Matrix.Identity) dpi = ShareStageGeometry.DeviceScale(_overlayWindow);
            // Converts the overlay's DIP bounds to physical pixels. Example: Left 100 with scale
            // 1.5 gives X 150.
            var overlayPhysical = new StageRect(
                (int)Math.Round(_overlayWindow.Left * dpi.M11),
                (int)Math.Round(_overlayWindow.Top * dpi.M22),
                (int)Math.Round(_overlayWindow.Width * dpi.M11),
                (int)Math.Round(_overlayWindow.Height * dpi.M22));
            StageRect? monPhys = null, workPhys = null;
            // Monitor and work-area bounds are optional. If the lookup fails, both stay null and
            // BottomCenter works from the overlay rectangle alone.
            if (ShareStageGeometry.TryWorkArea(new Int32Rect(
                    overlayPhysical.X, overlayPhysical.Y, overlayPhysical.Width, overlayPhysical.Height),
                    out var m, out var w))
            {
                monPhys = m;
                workPhys = w;
            }
            var (barXPhys, beaconYPhys) = ShareStageMath.BottomCenter(
                overlayPhysical, barWDip, barHDip, dpi.M11, dpi.M22, monPhys, workPhys, 10);
            _shareControlBarWindow.PositionPhysical(barXPhys, beaconYPhys);
            NordeLixLog.D($"overlay: 控制栏定位 size={barWDip}x{barHDip} at={barXPhys},{beaconYPhys} " +
                          $"overlay={_overlayWindow.Left},{_overlayWindow.Top} {_overlayWindow.Width}x{_overlayWindow.Height}");
        }

        // A detached chat panel is placed relative to the bar, so it follows each time the bar
        // moves.
        if (_chatPanelVisible && _chatPanelShareDetached)
            PositionChatPanelForShare();
    }

    private void PositionClassInfoHud()
    {
        if (_overlayWindow == null || _classInfoHudWindow == null) return;
        if (_classInfoHudWindow.Width <= 0 || _classInfoHudWindow.Height <= 0) return;
        var hudW = _classInfoHudWindow.Width; // 逻辑 DIP
        // Centred horizontally, 10 DIP below the overlay's top. Example: overlay Left 0, Width
        // 1920 and strip width 400 give Left 760.
        _classInfoHudWindow.PositionDip(
            _overlayWindow.Left + (_overlayWindow.Width - hudW) / 2,
            _overlayWindow.Top + 10);
        NordeLixLog.D($"overlay: 信息条定位 size={hudW}x{_classInfoHudWindow.Height} " +
                      $"at={_classInfoHudWindow.Left},{_classInfoHudWindow.Top} " +
                      $"overlay={_overlayWindow.Left},{_overlayWindow.Top} {_overlayWindow.Width}x{_overlayWindow.Height}");
    }

    private void PositionToolbarWindow()
    {
        if (_toolbarWindow == null || _shareControlBarWindow == null) return;
        // Needs both widths, so nothing moves until layout has sized the bar and the palette.
        if (_shareControlBarWindow.Width <= 0 || _toolbarWindow.Width <= 0) return;
        // Sits 8 DIP above the bar and is centred on it. Example: bar Top 900 and palette height
        // 48 give Top 844.
        _toolbarWindow.Top = _shareControlBarWindow.Top - _toolbarWindow.Height - 8;
        _toolbarWindow.Left = _shareControlBarWindow.Left + (_shareControlBarWindow.Width - _toolbarWindow.Width) / 2;
        NordeLixLog.D($"overlay: 工具条定位 size={_toolbarWindow.Width}x{_toolbarWindow.Height} at={_toolbarWindow.Left},{_toolbarWindow.Top}");
        if (_chatPanelVisible && _chatPanelShareDetached)
            PositionChatPanelForShare();
    }

    private void PositionShareVideosDock()
    {
        // The dock is placed from the stored physical share frame and does nothing before a frame
        // exists.
        if (_shareVideosWindow is { } dock && _lastShareFrame is { } rawRect)
            dock.PositionAt(rawRect);
    }

    /// <summary>
    /// 共享浮层可见性入口：统一管浮层窗口的显示/隐藏与鼠标路由。
    /// </summary>
    private void SetOverlayVisible(bool visible)
    {
        if (_overlayWindow == null || _toolbarWindow == null) return;
        // _overlayVisible records the request even when the shared window is missing. Nothing
        // appears until both conditions allow it, so a later change to _sharedWindowMissing can
        // rely on this flag.
        _overlayVisible = visible;
        var show = visible && !_sharedWindowMissing;
        // The overlay window stays shown and only its opacity changes, so its handle and owned
        // windows survive while it is hidden.
        _overlayWindow.Opacity = show ? 1 : 0;
        UpdateToolbarVisibility();
        if (show)
        {
            ShowShareVideosPanel();
            if (_shareControlBarWindow is { } bar && !bar.IsVisible)
            {
                bar.Show();
                // The bar is repositioned only when it goes from hidden to shown. The duration and
                // participant count are refreshed on every show.
                PositionShareControlBar();
            }
            if (_classInfoHudWindow is { } hud && !hud.IsVisible)
                hud.Show();
            _classInfoHudWindow?.SetDurationText(ElapsedText());
            _classInfoHudWindow?.SetParticipantCount(_onlineParticipantCount);
            PositionClassInfoHud();
        }
        else
        {
            _shareVideosWindow?.HideDock();
            _shareControlBarWindow?.HideOverlay();
            _classInfoHudWindow?.HideOverlay();
            // A detached chat panel is hidden together with the overlay. _chatPanelVisible is
            // kept, so the next show restores the panel.
            if (_chatPanelShareDetached && _chatPanelWindow is { IsVisible: true })
                _chatPanelWindow.Hide();
        }

        if (show && _chatPanelShareDetached && _chatPanelVisible)
        {
            if (_chatPanelWindow is { } cw && !cw.IsVisible)
            {
                cw.Show();
                cw.ShowTab(_panelTab);
            }
            PositionChatPanelForShare();
        }
        // Runs last so that click-through reflects the new visibility.
        UpdateOverlayInteraction();
    }

    /// <summary>显示共享视频面板;面板从隐藏变为展开时重绑视频。</summary>
    private void ShowShareVideosPanel()
    {
        if (_shareVideosWindow is not { } dock) return;
        var wasHidden = !dock.IsVisible;
        // With a stored frame, the dock is shown and placed on every call. Without one, it is
        // shown only if hidden.
        if (_lastShareFrame is { } panelRect)
            dock.ShowAtPhysical(panelRect);
        else if (wasHidden)
            dock.Show();
        // Rebinds only on a hidden-to-shown change while expanded, with a fresh retry budget.
        if (wasHidden && !dock.Collapsed)
        {
            _shareVideoBindRetries = 0;
            BindVideosToShareUiIfReady();
        }
    }

    private void ToggleShareVideos()
    {
        // Does nothing unless a share is active. A rebind on expand happens only while the overlay
        // is meant to be visible and the shared window is present.
        if (!_screenSharing || _shareVideosWindow is not { } dock) return;
        dock.SetCollapsed(!dock.Collapsed);
        _shareVideosCollapsed = dock.Collapsed;
        if (!dock.Collapsed && _overlayVisible && !_sharedWindowMissing)
        {
            if (_lastShareFrame is { } panelRect)
                dock.ShowAtPhysical(panelRect);
            _shareVideoBindRetries = 0;
            BindVideosToShareUiIfReady();   // 重展开时也确认视频 HWND 仍挂在原位
        }
        SyncInteractiveVideoStreams();
        NordeLixLog.D($"overlay: 共享浮层{(_shareVideosCollapsed ? "收起为 58 宽胶囊" : "展开为 236 卡片")}");
    }

    /// <summary>
    /// 把可见的视频面板窗口抬到 Z 序顶部(不移动、不缩放、不激活)。
    /// </summary>
    private void RaiseShareVideosDock()
    {
        if (_shareVideosWindow is not { } w || !w.IsVisible)
            return;
        var dock = new WindowInteropHelper(w).Handle;
        if (dock == IntPtr.Zero) return;
        // With SWP_NOMOVE and SWP_NOSIZE the zero position and size are ignored. SWP_NOACTIVATE
        // keeps focus where it is.
        Win32.SetWindowPos(dock, Win32.HWND_TOP, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
    }

    private void UpdateToolbarVisibility()
    {
        if (_toolbarWindow == null) return;
        // The palette shows only when all three hold: overlay requested, shared window present,
        // annotating.
        if (_overlayVisible && !_sharedWindowMissing && _annotating)
        {
            if (!_toolbarWindow.IsVisible)
            {
                _toolbarWindow.Show();
                // Positioning is queued after Show because PositionToolbarWindow returns while the
                // palette has zero width.
                Dispatcher.BeginInvoke(new Action(PositionToolbarWindow));
            }
        }
        else if (_toolbarWindow.IsVisible)
            _toolbarWindow.Hide();
    }

    /// <summary>标注中且非指针工具 = 拦截鼠标;其余情况 = 鼠标穿透。</summary>
    private void UpdateOverlayInteraction()
    {
        if (_overlayWindow == null) return;
        // Without a palette the tool counts as Pointer, so the overlay lets clicks through.
        var tool = _toolbarWindow?.CurrentTool ?? AnnotationTool.Pointer;
        // The overlay catches the mouse only when annotating with a tool other than Pointer, the
        // overlay is visible and the shared window is present. In every other case clicks pass
        // through.
        bool click = !_annotating || tool == AnnotationTool.Pointer || !_overlayVisible || _sharedWindowMissing;
        _overlayWindow.SetClickThrough(click);
        NordeLixLog.D($"overlay: 拦截={(click ? "穿" : "拦")} 标注={_annotating} 工具={tool}");
    }

    /// <summary>
    /// Turns the host's own annotation on or off over the shared screen: starts the service on first
    /// use, switches the overlay between drawing and click-through, and syncs the toolbar, button and
    /// share bar.
    /// </summary>
    private void SetAnnotationEnabled(bool on)
    {
        if (Role != Role.Host || _overlayWindow == null) return;
        if (on && !_annotationServiceStarted) StartHostAnnotation();
        _annotating = on;
        if (on) _annotationService?.SetTool(CurrentToolFromFloating());
        UpdateOverlayInteraction();
        UpdateToolbarVisibility();
        AnnotationButton.Content = on ? "结束标注" : "标注";
        if (!on) _overlayWindow.RestoreNoActivate();
        SyncShareControlBar();
    }

    /// <summary>确认弹窗期间临时挂起教师本机标注。</summary>
    private void SuspendAnnotationForDialog()
    {
        if (Role != Role.Host || !_screenSharing || _overlayWindow == null) return;
        // Suspends only an active annotation, and only once. The flag lets
        // ResumeAnnotationForDialog restore just what it suspended.
        if (!_annotating || _annotationSuspendedForDialog) return;
        _annotationSuspendedForDialog = true;
        _annotating = false;
        UpdateOverlayInteraction();
        UpdateToolbarVisibility();
        // Sets the main button label first, because SyncShareControlBar copies it into the bar.
        AnnotationButton.Content = "标注";
        _overlayWindow.RestoreNoActivate();
        SyncShareControlBar();
        NordeLixLog.D("overlay: 标注已挂起(确认弹窗中)");
    }

    private void ResumeAnnotationForDialog()
    {
        if (Role != Role.Host || !_screenSharing || _overlayWindow == null) return;
        if (!_annotationSuspendedForDialog) return;
        // The flag is cleared before SetAnnotationEnabled, so a nested call does not see a pending
        // suspension.
        _annotationSuspendedForDialog = false;
        SetAnnotationEnabled(true);
        NordeLixLog.D("overlay: 标注已恢复(取消退出)");
    }

    /// <summary>结束共享时：视频交回教室主窗、聊天回主窗、共享覆盖层关闭。</summary>
    private void TeardownScreenOverlay()
    {
        // The overlay and palette are only hidden and keep their fields, so
        // BuildOverlayWindowsIfNeeded reuses them on the next share.
        _sharedWindowMissing = false;
        _overlayVisible = false;
        _overlayWindow?.HideOverlay();
        _toolbarWindow?.Hide();
        // 先把引用摘出来再调 Close
        var bar = _shareControlBarWindow;
        var hud = _classInfoHudWindow;
        // The fields are nulled before Close, so position and sync methods that run while closing
        // see null and return.
        _shareControlBarWindow = null;
        _classInfoHudWindow = null;
        // 摘 owner 再 Close
        bar?.Detach();
        hud?.Detach();
        foreach (var win in new Window?[] { bar, hud })
        {
            if (win == null) continue;
            // Each Close is caught and logged, so one failure neither skips the other window nor
            // stops the video and chat restore below.
            try { win.Close(); } catch (Exception ex) { NordeLixLog.D("share overlay close failed: " + ex.Message); }
        }
        RestoreVideosToClassroom();
        _shareVideosWindow?.HideDock();
        _shareVideosCollapsed = false;
        SyncInteractiveVideoStreams();
        ReattachChatPanel();
        // Clears the capture exclusion that InstallScreenOverlay may have set.
        SetClassroomWindowCaptureExcluded(false);
    }

    /// <summary>结束共享:视频宿主回到主窗成员墙。</summary>
    private void RestoreVideosToClassroom()
    {
        if (Role != Role.Host) return;
        // After leaving, nothing is rebound.
        if (_left) return;   // 教室已结束,不做任何重绑
        // 先摘宿主再重建成员墙
        _engine?.SetupLocalVideo(IntPtr.Zero);
        if (_remoteUid != 0) _engine?.SetupRemoteVideo(IntPtr.Zero, _remoteUid);
        _wall?.DetachAll();
        RebuildMemberWall(force: true);
        UpdateCameraOffOverlays();
        NordeLixLog.D("overlay: 视频已交回成员墙");
    }

    private void SetClassroomWindowCaptureExcluded(bool excluded)
    {
        try
        {
            // Returns while the window has no handle. Exceptions are swallowed, so a
            // capture-affinity failure never breaks the share flow.
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            if (excluded) Win32.TryExcludeFromCapture(hwnd);
            else Win32.SetWindowDisplayAffinity(hwnd, 0);
        }
        catch { }
    }

    /// <summary>
    /// 窗口句柄创建后把它显式排除出屏幕捕获。
    /// </summary>
    private static void ExcludeFromCaptureWhenShown(Window win)
    {
        // SourceInitialized fires once the HWND exists, so the handle is available here. The
        // method is static and touches no classroom state.
        win.SourceInitialized += (_, _) =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(win).Handle;
                if (hwnd != IntPtr.Zero) Win32.TryExcludeFromCapture(hwnd);
            }
            catch { }
        };
    }

    /// <summary>
    /// 本端改为发送端前先显式退出接收态。
    /// </summary>
    private void StopReceivingForLocalShare()
    {
        // Returns unless the auto receiver was started or the remote-share UI is active.
        if (!_autoReceiverStarted && !RemoteShareUiActive) return;
        NordeLixLog.D($"sender: 本端改为发送端,先停收流(autoReceiverStarted={_autoReceiverStarted} 接收态={RemoteShareUiActive})");
        _autoReceiverStarted = false;
        // Participant annotation and fullscreen are left before the layout update, and the sharing
        // flags are cleared, so the layout sees no active remote share.
        if (RemoteShareUiActive)
        {
            ExitParticipantAnnotation();
            _remoteSharing = false;
            _screenSharing = false;
            _participantSharePaused = false;
            ExitParticipantShareFullscreen();
            UpdateParticipantShareLayout();
        }
        // The share button is refreshed whether or not the remote UI was active.
        UpdateParticipantShareButton();
    }
}
