/*
 * Shows a borderless, transparent window aligned to a screen rectangle given in physical pixels,
 * with a subtitle bar at the bottom centre and chat pills that scroll from right to left above it.
 * Callers place it with ShowAtPhysical and then feed captions through ShowSubtitle and chat
 * through PushDanmaku; both drop input while the window is not visible. Allocate gives each pill a
 * lane and a start delay by keeping, for each lane, the time it is next free, in the caller's
 * nowMs units, so every call must pass times from one clock. The capture-exclusion wish is stored
 * and applied again on first show, because that step needs a native handle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordeLix;

namespace BrivoDor.Meeting;

/// 全屏透明无边框层:字幕条(底部居中)+ 弹幕(右向左滚动、5 泳道防撞),
/// 窗口自身永久 WS_EX_TRANSPARENT(整窗 IsHitTestVisible=false),鼠标永远穿透,
/// 层可以一直开着、像聊天信息流一样持续滚动。WDA 把整窗从分享流
/// 中剔除(没分享则不接收剔除),为'本人强制偷看字幕'打底。
public sealed class MeetingLiveOverlayWindow : Window
{
    /// <summary>
    /// Set by the Closed handler; most of the methods that change the window return early after
    /// that.
    /// </summary>
    public bool IsClosed => _closed;

    private readonly Border _subtitle;
    private readonly TextBlock _subtitleName;
    private readonly TextBlock _subtitleText;
    private readonly System.Windows.Threading.DispatcherTimer _subtitleTimer;
    private readonly Canvas _danmaku = new();
    // 5 泳道防撞:每条泳道记它下一次可用的绝对时刻,新弹幕选最早可用的泳道,
    // 不够则延迟起飞;延迟超 2.5s 堆叠保护上限丢弃。
    private const int LaneCount = 5;
    /// <summary>
    /// Each pill keeps its lane for 1400 ms after it starts moving, and a pill that would wait more
    /// than 2500 ms is dropped; pills take 7 s to cross, and lanes are 38 DIPs apart.
    /// </summary>
    private const long LaneOccupancyMs = 1400L;
    private const long MaxDelayMs = 2500L;
    private const double TravelSeconds = 7;
    private const double LaneStep = 38;
    private readonly long[] _laneReadyAt = new long[LaneCount];
    private bool _closed;
    private bool _showFailureLogged;
    private bool _captureExcludedWanted;
    /// <summary>
    /// Null means exclusion was never applied, so the first apply runs whether the wish is true or
    /// false.
    /// </summary>
    private bool? _captureExcludedApplied;
    /// <summary>
    /// The result of the last real apply, returned again while the wish is unchanged.
    /// </summary>
    private bool _captureExcludedOk;
    /// <summary>
    /// The last physical frame, kept so a DPI change can convert it again; a Width of 0 means no
    /// frame has been set yet.
    /// </summary>
    private Int32Rect _lastFrame;

    public MeetingLiveOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;

        _subtitleName = new TextBlock
        {
            Foreground = (Brush)Application.Current.FindResource("TokBrandBright"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 160,
            Effect = SubtitleTextShadow()
        };
        _subtitleText = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 17,
            VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 66,
            TextAlignment = TextAlignment.Center,
            Effect = SubtitleTextShadow()
        };
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_subtitleName, 0);
        Grid.SetColumn(_subtitleText, 1);
        panel.Children.Add(_subtitleName);
        panel.Children.Add(_subtitleText);
        _subtitle = new Border
        {
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 16, 104),
            MaxWidth = 720,
            Child = panel,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        var root = new Grid { IsHitTestVisible = false };
        // The canvas is added first, so the subtitle bar draws over the pills.
        root.Children.Add(_danmaku);
        root.Children.Add(_subtitle);
        Content = root;

        _subtitleTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(4500)
        };
        // Fires once per start, because the handler stops the timer before it collapses the
        // subtitle.
        _subtitleTimer.Tick += (_, _) =>
        {
            _subtitleTimer.Stop();
            _subtitle.Visibility = Visibility.Collapsed;
        };
        Closed += (_, _) => { _closed = true; _subtitleTimer.Stop(); };
        // Deferred to Loaded priority so that it runs after WPF has handled the DPI change; it
        // then converts the stored physical frame with the updated transform.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_closed && _lastFrame.Width > 0) ApplyFrame(_lastFrame);
        }), System.Windows.Threading.DispatcherPriority.Loaded);
        SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // WS_EX_TRANSPARENT(整窗穿透) | TOOLWINDOW(不进 alt-tab)
            // | NOACTIVATE(不抢焦点)。
            long ex = Win32.GetWindowLong(h, -20);
            // The bits are OR-ed into the style that was read back, so the existing extended
            // styles stay set; -20 is GWL_EXSTYLE, and this runs in SourceInitialized because the
            // handle exists from then on.
            ex |= 0x08000000L | 0x00000080L | 0x00000020L;
            Win32.SetWindowLong(h, -20, ex);
        };
    }

    /// <summary>
    /// Returns a new effect on each call, so each TextBlock gets its own instance.
    /// </summary>
    private static System.Windows.Media.Effects.DropShadowEffect SubtitleTextShadow() => new()
    {
        Color = Colors.Black, Opacity = 0.7, ShadowDepth = 1, Direction = 270, BlurRadius = 3
    };

    /// 按共享实体框物理坐标屏幕对齐(DIP = 物理 / DPI 缩放);未显示则 Show。
    public void ShowAtPhysical(Int32Rect frame)
    {
        if (_closed) return;
        _lastFrame = frame;
        // The first ApplyFrame runs before Show, when no HwndSource exists yet, so it uses a 1:1
        // conversion; the second one below corrects it with the real scale.
        ApplyFrame(frame);
        ShowIfNeeded();
        if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
        // 首次显示前 HwndSource 尚未建好,实体框 DIP 换算要在其建好后再做一次。
        if (PresentationSource.FromVisual(this) is not null) ApplyFrame(frame);
        // Covers the case where WPF reports the window as visible but the native window is hidden.
        EnsureNativeVisible();
    }

    /// 物理 -> DIP 按 HwndSource 自身的转换矩阵;尚无 HwndSource 时按 1:1。
    private void ApplyFrame(Int32Rect frame)
    {
        var m = (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)?
            .CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        // Only the scale terms are used; at 150% scaling M11 is 1/1.5, so a frame with X=300 and
        // Width=1200 gives Left=200 and Width=800 DIPs.
        Left = frame.X * m.M11;
        Top = frame.Y * m.M22;
        Width = frame.Width * m.M11;
        Height = frame.Height * m.M22;
    }

    public void SetVisible(bool visible)
    {
        if (_closed) return;
        if (visible)
        {
            ShowIfNeeded();
            EnsureNativeVisible();
            return;
        }
        // Hiding drops the subtitle, its timer and every pill, so the next show starts empty; lane
        // reservations are not reset.
        _subtitle.Visibility = Visibility.Collapsed;
        _subtitleTimer.Stop();
        _danmaku.Children.Clear();
        if (IsVisible) Hide();
    }

    /// 整窗 WDA 剔除分享流开关。返回实际是否成功(透明分层窗上 WDA 在
    /// Win10/旧 Win11 不可靠,成功也不能当可靠判据)。
    public bool SetCaptureExcluded(bool excluded)
    {
        if (_closed) return false;
        _captureExcludedWanted = excluded;
        return ApplyCaptureExclusion();
    }

    private bool ApplyCaptureExclusion()
    {
        if (_closed) return false;
        nint h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (h == nint.Zero) return false;
        // Compares the wish against the bool? state, so a null state counts as different.
        if (_captureExcludedApplied != _captureExcludedWanted)
        {
            _captureExcludedApplied = _captureExcludedWanted;
            // The build check applies only when turning exclusion on; turning it off always calls
            // SetWindowDisplayAffinity.
            bool capable = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100);
            _captureExcludedOk = _captureExcludedWanted
                ? capable && Win32.TryExcludeFromCapture(h)
                : Win32.SetWindowDisplayAffinity(h, 0);
            NordeLixLog.D($"meeting overlay: WDA 排除={_captureExcludedWanted} -> {_captureExcludedOk}"
                          + (capable ? "" : "(分层窗在 Win10/旧 Win11 不可靠,共享时隐藏)"));
        }
        return _captureExcludedOk;
    }

    public void SetTopmost(bool topmost)
    {
        if (_closed) return;
        if (Topmost != topmost) Topmost = topmost;
    }

    /// 浮动模式:去 owner + 强制 topmost;退出时只置回 topmost=false。
    public void SetFloating(bool floating)
    {
        if (_closed) return;
        if (floating)
        {
            // Setting Owner can throw, so a failure is logged and the window still goes topmost.
            if (Owner is not null)
                try { Owner = null; } catch (Exception ex) { NordeLixLog.D("meeting overlay: 脱离 owner 失败 " + ex.Message); }
            SetTopmost(true);
        }
        else
        {
            SetTopmost(false);
        }
    }

    /// owner 须满足「已加载且可见且非最小化」才挂上。
    public void SetOwnerWindow(Window owner)
    {
        if (_closed) return;
        // Owner is reassigned only when it changes and the new owner passes the checks; otherwise
        // the call returns without effect, and the caller can try again later.
        if (Owner == owner) return;
        if (!owner.IsLoaded || !owner.IsVisible || owner.WindowState == WindowState.Minimized) return;
        try { Owner = owner; } catch (Exception ex) { NordeLixLog.D("meeting overlay: 重挂 owner 失败 " + ex.Message); }
    }

    private void EnsureNativeVisible()
    {
        if (_closed) return;
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (h == nint.Zero || Win32.IsWindowVisible(h)) return;
        // 4 is SW_SHOWNOACTIVATE, which shows the window without taking focus.
        Win32.ShowWindow(h, 4);
    }

    private void ShowIfNeeded()
    {
        if (_closed || IsVisible) return;
        // Exclusion is applied again right after Show because a handle exists from then on;
        // SetCaptureExcluded called before the first show returns false but keeps the wish.
        try { Show(); ApplyCaptureExclusion(); }
        catch (Exception ex) { LogShowFailureOnce(ex); }
    }

    private void LogShowFailureOnce(Exception ex)
    {
        // Only the first failure is logged, so repeated show attempts do not flood the log.
        if (_showFailureLogged) return;
        _showFailureLogged = true;
        NordeLixLog.D($"meeting overlay: 显示请求失败 {ex.GetType().Name}: {ex.Message}");
    }

    /// join=进会播报弹幕(「张三 已加入」):UI 绿色、名字 12 字截断。
    public void PushDanmaku(string name, string text, bool own, long nowMs, bool join = false)
    {
        string msg = (text ?? "").Trim();
        if (msg.Length == 0 || !IsVisible)
        {
            if (msg.Length > 0) NordeLixLog.D($"meeting overlay: 弹幕丢弃(层不可见) topmost={Topmost} owner={(Owner is null ? "null" : "set")}");
            return;
        }
        // A lane is reserved before the text is built; a null result drops the message.
        var slot = Allocate(nowMs);
        if (slot is null) return;
        NordeLixLog.D($"meeting overlay: 弹幕上屏 lane={slot.Value.lane} delay={slot.Value.delay}ms "
                      + $"topmost={Topmost} owner={(Owner is null ? "null" : "set")}");
        (int lane, long delay) = slot.Value;
        string who = string.IsNullOrWhiteSpace(name) ? "参会人" : name.Trim();
        // Names are cut to 24 characters, and join notices to 12 plus an ellipsis, so a
        // 30-character name becomes 24 characters, or 12 and "…" for a join notice.
        if (who.Length > 24) who = who[..24];
        // join 播报名字让步截 12 字符
        if (join && who.Length > 12) who = who[..12] + "…";
        if (msg.Length > 140) msg = msg[..140];

        // 发言人名字用品牌色加粗,join 播报浅绿;消息 #F4FBFF。
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = own ? who + "(我)" : who,
            Foreground = join ? new SolidColorBrush(Color.FromRgb(66, 211, 146))
                : (Brush)Application.Current.FindResource("TokBrandBright"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text = msg,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xFB, 0xFF)),
            FontSize = 17,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 280,
        });
        var pill = new Border
        {
            Background = join ? new SolidColorBrush(Color.FromArgb(0xB3, 0x05, 0x20, 0x18))
                : new SolidColorBrush(Color.FromArgb(0xB3, 0x0A, 0x1A, 0x29)),
            BorderBrush = join ? new SolidColorBrush(Color.FromArgb(0x47, 0x42, 0xD3, 0x92))
                : new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 6, 12, 6),
            Child = row,
            IsHitTestVisible = false,
        };
        pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Measured at unlimited size and clamped to between 80 and 320 DIPs; the width only sets
        // where the animation ends, for example a desired width of 400 ends at -344.
        double width = Math.Min(320, Math.Max(80, pill.DesiredSize.Width));

        // Lane 4 sits at a top of 12 + 4 × 38 = 164.
        Canvas.SetTop(pill, 12 + lane * LaneStep);
        Canvas.SetLeft(pill, Math.Max(0, ActualWidth));
        _danmaku.Children.Add(pill);
        // At most 24 pills are kept; the oldest is removed first, and its later Completed handler
        // then removes nothing.
        if (_danmaku.Children.Count > 24) _danmaku.Children.RemoveAt(0);

        // The pill starts at the right edge and waits there for BeginTime (its lane delay) before
        // it moves.
        var anim = new System.Windows.Media.Animation.DoubleAnimation(
            Math.Max(0, ActualWidth), -width - 24, TimeSpan.FromSeconds(TravelSeconds))
        { BeginTime = TimeSpan.FromMilliseconds(delay) };
        anim.Completed += (_, _) => _danmaku.Children.Remove(pill);
        pill.BeginAnimation(Canvas.LeftProperty, anim);
    }

    /// 返回 (泳道, 额外延迟 ms);null = 堆叠超 2.5s 上限丢弃。
    private (int lane, long delay)? Allocate(long nowMs)
    {
        // Lanes use only the top 62% of the window's height, clamped to between 2 and 5: a height
        // of 300 gives floor(186 / 38) = 4 lanes; entries above the count keep old times and are
        // ignored.
        int laneCount = Math.Clamp((int)Math.Floor(ActualHeight * 0.62 / LaneStep), 2, LaneCount);
        int best = 0;
        // The strict < means that on a tie the lowest lane wins.
        for (int i = 1; i < laneCount; i++)
            if (_laneReadyAt[i] < _laneReadyAt[best]) best = i;
        // Example: six pills at nowMs=1000 with five lanes; the first five get delay 0 and lanes
        // free at 2400, so the sixth gets lane 0 with a 1400 ms delay; once every lane is free at
        // 3800, the next pill needs a 2800 ms delay and is dropped.
        long delay = Math.Max(0, _laneReadyAt[best] - nowMs);
        if (delay > MaxDelayMs) return null;
        // The reservation counts from the pill's real start time, now plus delay.
        _laneReadyAt[best] = nowMs + delay + LaneOccupancyMs;
        return (best, delay);
    }

    public void ClearDanmaku() => _danmaku.Children.Clear();

    public void HideSubtitle()
    {
        _subtitleTimer.Stop();
        _subtitle.Visibility = Visibility.Collapsed;
    }

    public void HideSubtitleAfter(int milliseconds)
    {
        _subtitleTimer.Stop();
        // The delay is at least 200 ms, so a value of 0 or less still shows the subtitle briefly.
        _subtitleTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(200, milliseconds));
        _subtitleTimer.Start();
    }

    public void ShowSubtitle(string name, string text, bool final)
    {
        string message = (text ?? "").Trim();
        if (message.Length == 0 || !IsVisible) return;
        _subtitleName.Text = string.IsNullOrWhiteSpace(name) ? "参会人" : name.Trim();
        _subtitleText.Text = message.Length > 260 ? message[..260] : message;
        _subtitleName.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // If the name's measured width is infinite, 168 is used instead.
        double measuredWidth = double.IsInfinity(_subtitleName.DesiredSize.Width)
            ? 168
            : _subtitleName.DesiredSize.Width;
        // 720 matches the border's MaxWidth and 8 the name's right margin; a 100-DIP name leaves
        // 592 for the text, and since the name's width is capped at 160, the floor of 120 is
        // rarely reached.
        _subtitleText.MaxWidth = Math.Max(120, 720 - 20 - 8 - measuredWidth);
        _subtitle.Visibility = Visibility.Visible;
        _subtitleTimer.Stop();
        // Each caption restarts the timer: 4.5 s after a final line, 6.5 s after an interim one,
        // so the bar stays up while captions keep arriving.
        _subtitleTimer.Interval = TimeSpan.FromMilliseconds(final ? 4500 : 6500);
        _subtitleTimer.Start();
    }
}
