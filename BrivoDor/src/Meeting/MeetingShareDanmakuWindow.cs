/*
 * Floats chat bubbles across a shared capture frame. Callers place the window with ShowAtPhysical
 * in physical pixels. That call converts the frame to WPF units, shows the window and applies
 * capture exclusion, and it starts the 16 ms ticker only when exclusion succeeded. PushDanmaku
 * reserves a lane through Allocate, builds and measures a bubble and records it in _pills; Tick
 * slides each bubble leftward and drops it once it has left the canvas. After each change
 * UpdateRegion rebuilds the window region from the live bubbles and the probe marker, so pixels
 * outside them neither paint nor take input. While ShowProbeMarkerAt has a probe running, no new
 * bubbles are accepted until EndProbe.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议共享时叠在共享区域上的弹幕窗口:
/// 单色药丸、从右沿进入、约 7s 从右向左穿越、最多 5 条水平泳道。窗口自身设 WDA 捕获排除,
/// 排除失败时不启动弹幕。
/// HWND 区域(SetWindowRgn)= 活跃药丸 + 探针标记 的并集,药丸之间的背景不拦截鼠标。
/// </summary>
public sealed class MeetingShareDanmakuWindow : Window
{
    private const int LaneCount = 5;
    /// <summary>
    /// Each accepted message keeps its lane busy for this long after its delayed start, so bubbles
    /// in one lane are spaced at least 1400 ms apart.
    /// </summary>
    private const long LaneOccupancyMs = 1400;
    /// <summary>
    /// A message whose best lane frees up more than this far in the future is dropped rather than
    /// queued.
    /// </summary>
    private const long MaxDelayMs = 2500;
    private const double TravelSeconds = 7.0;
    private const double LaneStep = 38;
    private const double CornerRadius = 14;
    private const double PillTop = 12;
    private const int MaxLivePills = 24;
    private const double ProbeMarkerSize = 4;

    /// <summary>
    /// Per-bubble animation state. The position is recomputed from StartMs and DelayMs on every
    /// tick rather than accumulated. Width and Height are the clamped measured size, used for the
    /// region, the travel distance and the exit test.
    /// </summary>
    private sealed class Pill
    {
        public required Border Element { get; init; }
        public required double Top { get; init; }
        public required double StartX { get; init; } // Canvas 内该药丸起始 X
        public required double Width { get; init; }
        public required double Height { get; init; }
        public required long StartMs { get; init; }
        public required long DelayMs { get; init; }
        public double CurrentX { get; set; }
    }

    private readonly Canvas _canvas = new();
    private readonly List<Pill> _pills = new();
    /// <summary>
    /// Per-lane time, in the caller's millisecond clock, at which the lane is next free. Slots
    /// start at 0, so any non-negative nowMs gets zero delay at first.
    /// </summary>
    private readonly long[] _laneReadyAt = new long[LaneCount];
    private readonly DispatcherTimer _ticker;

    // 测试联调开关(NORDELIX_DANMAKU_NO_WDA=1):跳过 WDA 排除与自检,仅作功能联调
    public static bool SkipWdaForTest { get; } =
        Environment.GetEnvironmentVariable("NORDELIX_DANMAKU_NO_WDA") == "1";

    private readonly Rectangle _probeMarker;
    /// <summary>
    /// Last physical frame handed in; reused on DPI change and to turn probe screen coordinates
    /// into canvas coordinates.
    /// </summary>
    private Int32Rect _lastFrame;
    private bool _closed;
    private bool _probing;
    private bool _captureExcludedOk;
    /// <summary>
    /// Lets ApplyEmptyRegion skip creating a new GDI region on every idle tick; UpdateRegion resets
    /// it whenever it installs a non-empty region.
    /// </summary>
    private bool _emptyRegionApplied;
    private bool _showFailureLogged;

    public bool IsClosed => _closed;
    public bool CaptureExcludedOk => _captureExcludedOk;
    public bool WdaChecked { get; private set; }

    public MeetingShareDanmakuWindow()
    {
        WindowStyle = WindowStyle.None;
        // The window stays opaque; its visible shape comes entirely from the window region, not
        // from per-pixel alpha.
        AllowsTransparency = false;
        Background = new SolidColorBrush(Color.FromRgb(10, 26, 41));
        Topmost = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;

        Content = _canvas;

        _probeMarker = new Rectangle
        {
            Width = ProbeMarkerSize,
            Height = ProbeMarkerSize,
            Fill = new SolidColorBrush(Color.FromRgb(255, 0, 255)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(_probeMarker);

        _ticker = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _ticker.Tick += (_, _) => Tick();

        // Once the HWND exists, the no-activate, transparent and layered (fully opaque) extended
        // styles let clicks fall through and keep focus elsewhere. The empty region then hides the
        // opaque background until bubbles arrive.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            var exStyle = Win32.GetWindowLong(hwnd, -20); // GWL_EXSTYLE
            exStyle |= 0x08000000 | 0x20 | Win32.WS_EX_LAYERED; // WS_EX_NOACTIVATE | WS_EX_TRANSPARENT
            Win32.SetWindowLong(hwnd, -20, exStyle);
            Win32.SetLayeredWindowAttributes(hwnd, 0, 255, Win32.LWA_ALPHA);
            ApplyEmptyRegion();
        };
        // Deferred to Loaded priority so the new DPI transform is in effect before the last frame
        // is re-placed; skipped while no frame has been set.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!_closed && _lastFrame.Width > 0) ApplyFrame(_lastFrame);
        }, DispatcherPriority.Loaded);
        // Marks the window closed so every public entry point returns early, and stops the ticker.
        Closed += (_, _) => { _closed = true; _ticker.Stop(); _pills.Clear(); };
    }

    /// <summary>
    /// 把弹幕窗口摆到捕获目标的物理像素 frame 上(屏幕共享/区域共享/窗口共享的帧区域)。
    /// 返回 false 时 ticker 不会启动,调用方应视为未生效。
    /// </summary>
    public bool ShowAtPhysical(Int32Rect frame)
    {
        if (_closed) return false;
        // Moving the window only when the frame changed avoids re-layout on repeated calls with
        // the same rectangle.
        bool changed = !_lastFrame.Equals(frame);
        bool wasVisible = IsVisible;
        _lastFrame = frame;
        if (changed) ApplyFrame(frame);
        ShowIfNeeded();
        // 已最小化时强制恢复
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // 首帧常在 show 之前注入:show 之后按 DPI 再摆一次
        if (changed && PresentationSource.FromVisual(this) != null) ApplyFrame(frame);
        EnsureNativeVisible();
        // 已可见时的重复 ShowAtPhysical 也要确认排除标志仍在
        if (!wasVisible || !WdaChecked || !_captureExcludedOk) ApplyCaptureExclusion();
        // The ticker runs only while the window is excluded from capture, so bubbles never animate
        // in a capturable overlay.
        if (!_captureExcludedOk) return false;
        _ticker.Start();
        return true;
    }

    private void ApplyCaptureExclusion()
    {
        // 测试联调(NORDELIX_DANMAKU_NO_WDA=1):跳过真排除与自检
        if (SkipWdaForTest)
        {
            _captureExcludedOk = true;
            WdaChecked = true;
            NordeLixLog.D("meeting share danmaku: WDA SKIP(联调 NORDELIX_DANMAKU_NO_WDA=1)");
            return;
        }
        var hwnd = new WindowInteropHelper(this).Handle;
        // Returning here leaves WdaChecked and _captureExcludedOk unchanged, so a later
        // ShowAtPhysical or SetVisible retries once the window is shown.
        if (hwnd == IntPtr.Zero || !IsVisible) return;
        _captureExcludedOk = Win32.TryExcludeFromCapture(hwnd);
        WdaChecked = true;
        NordeLixLog.D($"meeting share danmaku: WDA 排除 {(_captureExcludedOk ? "OK" : "FAIL")}");
    }

    private void ApplyFrame(Int32Rect frame)
    {
        // WPF 逻辑尺寸 = 物理尺寸 × (1 / 监视器 DPI 比),
        // 1.25/1.5/2 倍屏位置和尺寸才严格对齐帧区
        var dpi = (PresentationSource.FromVisual(this) as HwndSource)?.CompositionTarget?.TransformFromDevice
            ?? Matrix.Identity;
        // TransformFromDevice scales physical pixels down to WPF units: a frame at X 1920 on a
        // 150% monitor gives M11 = 1/1.5 and Left = 1280.
        Left = frame.X * dpi.M11;
        Top = frame.Y * dpi.M22;
        Width = frame.Width * dpi.M11;
        Height = frame.Height * dpi.M22;
        UpdateRegion();
    }

    /// <summary>共享停止时隐藏,再来时重摆。</summary>
    public void SetVisible(bool visible)
    {
        if (_closed) return;
        if (visible)
        {
            ShowIfNeeded();
            EnsureNativeVisible();
            // Exclusion is re-applied on every show; if it fails the window stays visible but the
            // ticker is not started.
            ApplyCaptureExclusion();
            if (!_captureExcludedOk) return;
            _ticker.Start();
        }
        else
        {
            // Hiding also ends any probe and drops all bubbles, so showing again starts from an
            // empty region.
            _probing = false;
            _probeMarker.Visibility = Visibility.Collapsed;
            ClearDanmaku();
            _ticker.Stop();
            if (IsVisible) Hide();
        }
    }

    /// <summary>
    /// 把探针标记居中到 (screenCenterX, screenCenterY) 物理屏幕坐标,用于 WDA 探针:
    /// HWND 区域只覆盖药丸,标记把可采样点摆到窗口内。返回标记的物理屏幕 rect。
    /// </summary>
    public Int32Rect ShowProbeMarkerAt(int screenCenterX, int screenCenterY)
    {
        var dpi = (PresentationSource.FromVisual(this) as HwndSource)?.CompositionTarget?.TransformToDevice
            ?? Matrix.Identity;
        // Falls back to scale 1 when the transform is degenerate, which avoids dividing by zero
        // below.
        double scaleX = dpi.M11 > 0.0001 ? dpi.M11 : 1.0;
        double scaleY = dpi.M22 > 0.0001 ? dpi.M22 : 1.0;
        // Converts to canvas units and offsets by half the marker so it is centred. Example: frame
        // X 100, centre 400, scale 1.5 gives 300 / 1.5 − 2 = 198.
        double localX = (screenCenterX - _lastFrame.X) / scaleX - ProbeMarkerSize / 2;
        double localY = (screenCenterY - _lastFrame.Y) / scaleY - ProbeMarkerSize / 2;
        // Keeps the marker fully inside the window even when the requested point lies outside the
        // frame.
        localX = Math.Clamp(localX, 0, Math.Max(0, ActualWidth - ProbeMarkerSize));
        localY = Math.Clamp(localY, 0, Math.Max(0, ActualHeight - ProbeMarkerSize));
        Canvas.SetLeft(_probeMarker, localX);
        Canvas.SetTop(_probeMarker, localY);
        _probeMarker.Visibility = Visibility.Visible;
        _probing = true;
        UpdateRegion();
        // Converts back to physical pixels. Continuing the example: X = 100 + round(198 × 1.5) =
        // 397, with size ceil(4 × 1.5) = 6.
        return new Int32Rect(
            _lastFrame.X + (int)Math.Round(localX * scaleX),
            _lastFrame.Y + (int)Math.Round(localY * scaleY),
            Math.Max(1, (int)Math.Ceiling(ProbeMarkerSize * scaleX)),
            Math.Max(1, (int)Math.Ceiling(ProbeMarkerSize * scaleY)));
    }

    /// <summary>探针结束:收起标记;排除 OK 则按药丸重算区域,FAIL 则清空并隐藏。</summary>
    public void EndProbe(bool captureExcluded)
    {
        _probing = false;
        _probeMarker.Visibility = Visibility.Collapsed;
        // A failed probe clears the bubbles and hides the window, and the ticker stops with it.
        if (!captureExcluded)
        {
            ClearDanmaku();
            SetVisible(false);
            return;
        }
        UpdateRegion();
    }

    /// <summary>切换置顶。</summary>
    public void SetTopmost(bool topmost)
    {
        if (_closed || Topmost == topmost) return;
        Topmost = topmost;
    }

    /// <summary>入队一条聊天;泳道等待超限时丢弃。</summary>
    public void PushDanmaku(string name, string text, bool own, long nowMs, bool join = false)
    {
        var trimmed = (text ?? "").Trim();
        // Input is ignored while closed, hidden, not excluded or probing; in that case no lane
        // time is consumed.
        if (trimmed.Length == 0 || _closed || !IsVisible || !_captureExcludedOk || _probing) return;
        var lane = Allocate(nowMs);
        if (lane is not { } token)
        {
            NordeLixLog.D("meeting share danmaku: 泳道等待超限,本条丢弃");
            return;
        }
        var (laneIndex, delayMs) = token;
        var border = BuildPill(name, trimmed, own, join);
        border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Width is clamped to the range 80–320 for region and travel maths only; the element keeps
        // its own measured size.
        double w = Math.Min(320, Math.Max(80, border.DesiredSize.Width));
        double h = Math.Max(20, border.DesiredSize.Height);
        double canvasWidth = ActualWidth > 1 ? ActualWidth : Math.Max(1, Width);
        // Bubbles start just past the right edge and become visible as the ticker moves them left.
        double startX = Math.Max(0, canvasWidth); // 从右沿外侧进入
        Canvas.SetTop(border, PillTop + laneIndex * LaneStep);
        Canvas.SetLeft(border, startX);
        _canvas.Children.Add(border);
        _pills.Add(new Pill
        {
            Element = border,
            Top = PillTop + laneIndex * LaneStep,
            StartX = startX,
            Width = w,
            Height = h,
            StartMs = nowMs,
            DelayMs = delayMs,
            CurrentX = startX,
        });
        // Beyond MaxLivePills, the oldest bubbles (lowest index) are removed first.
        while (_pills.Count > MaxLivePills)
        {
            var evicted = _pills[0];
            _pills.RemoveAt(0);
            _canvas.Children.Remove(evicted.Element);
        }
        _ticker.Start();
        UpdateRegion();
    }

    /// <summary>清空弹幕(转让/收回/结束共享/整会结束)。</summary>
    public void ClearDanmaku()
    {
        foreach (var pill in _pills) _canvas.Children.Remove(pill.Element);
        _pills.Clear();
        UpdateRegion();
    }

    private static Border BuildPill(string name, string text, bool own, bool join)
    {
        // A blank name falls back to a generic label. Join messages shorten further: a
        // 30-character name becomes 24, then 12 plus an ellipsis.
        var displayName = string.IsNullOrWhiteSpace(name) ? "参会人" : name.Trim();
        if (displayName.Length > 24) displayName = displayName[..24];
        if (join && displayName.Length > 12) displayName = displayName[..12] + "…";
        // 文案过长直接截断
        var clipped = text.Length > 140 ? text[..140] : text;
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock
        {
            Text = own ? displayName + "(我)" : displayName,
            Foreground = join
                ? new SolidColorBrush(Color.FromRgb(66, 211, 146))
                : (Brush)System.Windows.Application.Current.FindResource("TokBrandBright"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = clipped,
            Foreground = new SolidColorBrush(Color.FromRgb(244, 251, 255)),
            FontSize = 17,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 280,
        });
        return new Border
        {
            Background = join ? new SolidColorBrush(Color.FromRgb(5, 32, 24)) : new SolidColorBrush(Color.FromRgb(10, 26, 41)),
            BorderBrush = join ? new SolidColorBrush(Color.FromRgb(42, 81, 62)) : new SolidColorBrush(Color.FromRgb(46, 60, 75)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(CornerRadius),
            Padding = new Thickness(PillTop, 6, PillTop, 6),
            Child = stack,
            IsHitTestVisible = false,
        };
    }

    /// <summary>泳道分配:可用泳道 = clamp(floor(高度*62%/38),2,5)。候选 = readyAt 最早的泳道(同值偏上),
    /// 延迟 = max(0, 候选readyAt - now),> 2500ms 拒收。</summary>
    private (int lane, long delayMs)? Allocate(long nowMs)
    {
        // Lanes may use about 62% of the height, between 2 and 5. Example: height 300 gives 300 ×
        // 0.62 / 38 = 4.89, so 4 lanes; height 100 gives 1.63, clamped up to 2.
        int laneCount = Math.Clamp((int)Math.Floor(ActualHeight * 0.62 / LaneStep), 2, LaneCount);
        int best = 0;
        for (int i = 1; i < laneCount; i++)
        {
            // Strict comparison keeps the lower lane on ties, so equally free lanes fill from the
            // top.
            if (_laneReadyAt[i] < _laneReadyAt[best])
                best = i;
        }
        // Example: lane free at 5000, now 4000, so the delay is 1000 and the lane next frees at
        // 4000 + 1000 + 1400 = 6400. A rejected message leaves the lane untouched.
        long delay = Math.Max(0, _laneReadyAt[best] - nowMs);
        if (delay > MaxDelayMs) return null;
        _laneReadyAt[best] = nowMs + delay + LaneOccupancyMs;
        return (best, delay);
    }

    private void Tick()
    {
        // Self-stops when the window is closed or hidden; ShowAtPhysical, SetVisible or
        // PushDanmaku restart it.
        if (_closed || !IsVisible)
        {
            _ticker.Stop();
            return;
        }
        long now = Environment.TickCount64;
        bool removedAny = false;
        for (int i = _pills.Count - 1; i >= 0; i--)
        {
            var p = _pills[i];
            // Before its delay has elapsed, a bubble stays parked at its start position.
            long traveling = now - p.StartMs - p.DelayMs;
            double x;
            if (traveling <= 0)
            {
                x = p.StartX;
            }
            else
            {
                // The distance runs from the start edge until the right side has cleared the
                // canvas by 24. Example: StartX 1000, Width 200 gives 1224, so at 3.5 s x = 1000 −
                // 612 = 388.
                double totalTravel = p.StartX + p.Width + 24; // Canvas 内药丸从起始位移到左侧完全离开画布
                x = p.StartX - totalTravel * (traveling / (TravelSeconds * 1000.0));
            }
            // At exactly 7 s x equals −Width − 24, which is not yet below it; removal happens on
            // the first tick after that.
            if (x < -p.Width - 24)
            {
                _canvas.Children.Remove(p.Element);
                _pills.RemoveAt(i);
                removedAny = true;
                continue;
            }
            p.CurrentX = x;
            Canvas.SetLeft(p.Element, x);
        }
        UpdateRegion();
        // Resets the empty-region flag when the last bubble leaves; UpdateRegion has already
        // installed the empty region by then.
        if (_pills.Count == 0 && removedAny) ApplyEmptyRegion();
        if (_pills.Count == 0) _ticker.Stop();
    }

    /// <summary>
    /// 命中区域 = 所有活跃药丸矩形(物理像素 + 圆角)与探针标记矩形的并集;
    /// 无药丸且非探针则 SetWindowRgn 到空区域(不拦截鼠标)。
    /// </summary>
    private void UpdateRegion()
    {
        if (_closed) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        bool probeVisible = _probeMarker.Visibility == Visibility.Visible;
        if (_pills.Count == 0 && !probeVisible)
        {
            ApplyEmptyRegion();
            return;
        }
        var dpi = (PresentationSource.FromVisual(this) as HwndSource)?.CompositionTarget?.TransformToDevice
            ?? Matrix.Identity;
        // Starts with an empty region and ORs each shape into it.
        var combined = Win32.CreateRectRgn(0, 0, 0, 0);
        if (combined == IntPtr.Zero) return;
        foreach (var p in _pills)
        {
            // Floor for the left and top edges and ceiling plus one for the right and bottom, so
            // anti-aliased pixel edges stay inside the region.
            int left = (int)Math.Floor(p.CurrentX * dpi.M11);
            int top = (int)Math.Floor(p.Top * dpi.M22);
            int right = (int)Math.Ceiling((p.CurrentX + p.Width) * dpi.M11) + 1;
            int bottom = (int)Math.Ceiling((p.Top + p.Height) * dpi.M22) + 1;
            int radius = (int)Math.Max(1, Math.Round(CornerRadius * dpi.M11));
            // CreateRoundRectRgn takes the corner ellipse's width and height, hence twice the
            // radius.
            var rgn = Win32.CreateRoundRectRgn(left, top, right, bottom, radius * 2, radius * 2);
            if (rgn == IntPtr.Zero) continue;
            Win32.CombineRgn(combined, combined, rgn, 2); // RGN_OR
            Win32.DeleteObject(rgn);
        }
        if (probeVisible)
        {
            double px = Canvas.GetLeft(_probeMarker);
            double py = Canvas.GetTop(_probeMarker);
            // An unset Canvas position reads as NaN; it is treated as 0.
            if (double.IsNaN(px)) px = 0;
            if (double.IsNaN(py)) py = 0;
            int left = (int)Math.Floor(px * dpi.M11);
            int top = (int)Math.Floor(py * dpi.M22);
            int right = (int)Math.Ceiling((px + ProbeMarkerSize) * dpi.M11) + 1;
            int bottom = (int)Math.Ceiling((py + ProbeMarkerSize) * dpi.M22) + 1;
            var rgn = Win32.CreateRectRgn(left, top, right, bottom);
            if (rgn != IntPtr.Zero)
            {
                Win32.CombineRgn(combined, combined, rgn, 2); // RGN_OR
                Win32.DeleteObject(rgn);
            }
        }
        // SetWindowRgn 会接管 combined,不手动 Delete;bRedraw=true
        Win32.SetWindowRgn(hwnd, combined, true);
        // A non-empty region is now installed, so the next empty request must really apply.
        _emptyRegionApplied = false;
    }

    private void ApplyEmptyRegion()
    {
        if (_emptyRegionApplied) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var empty = Win32.CreateRectRgn(0, 0, 0, 0);
        // Without a region handle the empty shape can't be applied, so the window is hidden
        // instead.
        if (empty == IntPtr.Zero)
        {
            // GDI 句柄耗尽时退回隐藏:不变量"无药丸时不拦截鼠标"优先于窗口常驻
            if (IsVisible) Hide();
            return;
        }
        Win32.SetWindowRgn(hwnd, empty, true);
        _emptyRegionApplied = true;
    }

    /// <summary>
    /// 确保底层 HWND 可见。
    /// </summary>
    private void EnsureNativeVisible()
    {
        if (_closed) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        // The Win32 visibility check is separate from WPF's IsVisible, so a hidden native window
        // is re-shown without activating it.
        if (hwnd == IntPtr.Zero) return;
        // SW_SHOWNA(4):只恢复显示且不激活
        if (!Win32.IsWindowVisible(hwnd)) Win32.ShowWindow(hwnd, 4);
    }

    private void ShowIfNeeded()
    {
        // Show on a closing window can throw; the exception is swallowed and logged only once, and
        // the caller's later exclusion check fails because the window is not visible.
        if (_closed || IsVisible) return;
        try
        {
            Show();
        }
        catch (Exception ex)
        {
            // 显示失败(如窗口正在关闭)时吞掉异常,只记一次日志
            _captureExcludedOk = false;
            if (_showFailureLogged) return;
            _showFailureLogged = true;
            NordeLixLog.D($"meeting share danmaku: 显示请求失败 {ex.GetType().Name}: {ex.Message}");
        }
    }
}
