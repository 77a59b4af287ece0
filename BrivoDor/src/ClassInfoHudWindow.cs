/*
 * Hosts a compact, topmost, non-activating strip that shows the lesson time, an optional
 * countdown, an optional notice and the attendee count. Once the window handle exists, it requests
 * capture exclusion, adds click-through extended styles and clips the window to a rounded region.
 * Visibility flips and count changes go through ReMeasure, which resizes the window to fit the
 * chip and reclips it. When the width really changes, ReMeasure raises ContentWidthChanged so the
 * owner can reposition the strip with PositionDip. A count of zero turns the number to the warning
 * brush and starts an endless pulse until a nonzero count stops it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NordeLix;
using FontFamily = System.Windows.Media.FontFamily;
using Matrix = System.Windows.Media.Matrix;

namespace BrivoDor;

/// 信息条(时长 / 倒计时 / 提示 / 在线参会者)独立 overlay 窗口:
/// 实底芯片, WDA 排除截屏 + 点击穿透 + 圆角区域裁剪,
/// 内容加载 / 显隐变化 -> ReMeasure 重测尺寸,
/// 参会者人数归零 -> 警告色 + 缩放心跳脉冲动画。
public sealed class ClassInfoHudWindow : Window
{
    /// <summary>
    /// Resolved once from application resources. The countdown switches between the warn and
    /// overdue brushes, and the count switches between the normal and warn brushes.
    /// </summary>
    readonly Brush _normalBrush;
    readonly Brush _warnBrush;
    readonly Brush _overdueBrush;
    TextBlock? _durationText;
    TextBlock? _countdownText;
    StackPanel? _countdownGroup;
    TextBlock? _countText;
    TextBlock? _noticeText;
    ScaleTransform? _countScale;
    /// <summary>
    /// Guards StartPulse and StopPulse so repeated counts neither restart nor re-stop the
    /// animation.
    /// </summary>
    bool _pulsing;

    /// <summary>
    /// Raised only by a notifying re-measure whose width changed by half a unit or more.
    /// </summary>
    public event Action? ContentWidthChanged;

    public void Detach() => ContentWidthChanged = null;

    public ClassInfoHudWindow()
    {
        _normalBrush = (Brush)Application.Current.FindResource("CtrlNormalFg");
        _warnBrush = (Brush)Application.Current.FindResource("NetWarn");
        _overdueBrush = (Brush)Application.Current.FindResource("CtrlOffBg");

        WindowStyle = WindowStyle.None;
        // 普通不透明窗口, 圆角由窗口区域裁剪实现
        AllowsTransparency = false;
        Background = new SolidColorBrush(Color.FromRgb(0x08, 0x14, 0x20));
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        // Not activated on show, so the strip does not take focus when it appears.
        ShowActivated = false;
        IsHitTestVisible = true;

        // The handle exists only from SourceInitialized on, so the capture exclusion, extended
        // styles and region are applied here. The exclusion result is only logged and never
        // retried.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            bool ok = Win32.TryExcludeFromCapture(hwnd);
            NordeLixLog.D("overlay: 信息条 WDA 排除 " + (ok ? "OK" : "FAIL"));
            Win32.MakeClickThrough(hwnd);
            ApplyRegion();
        };

        // Re-measures once the window has loaded, without raising ContentWidthChanged.
        Loaded += (_, _) => ReMeasure();

        // The chip uses the same RGB as the window background, so any square window area around
        // the rounded chip matches it.
        var chip = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x08, 0x14, 0x20)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 6, 12, 6)
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        _durationText = new TextBlock
        {
            Text = "00:00",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Foreground = _normalBrush,
            TextAlignment = TextAlignment.Right,
            Width = 40,
            VerticalAlignment = VerticalAlignment.Center
        };

        var dotSep = new TextBlock
        {
            Text = "·",
            FontSize = 13,
            Foreground = _normalBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 6, 0)
        };

        var endLabel = new TextBlock
        {
            Text = "在线参会者",
            FontSize = 13,
            Foreground = _normalBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        _countScale = new ScaleTransform(1, 1);

        _countText = new TextBlock
        {
            Text = "0",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = _normalBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 0, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _countScale
        };

        // Left to right the order is duration, dot, countdown group, notice, label and count; the
        // count sits last, so a digit change only moves the right edge.
        panel.Children.Add(_durationText);
        panel.Children.Add(dotSep);

        _countdownText = new TextBlock
        {
            Text = "剩余 10:00",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = _warnBrush,
            VerticalAlignment = VerticalAlignment.Center
        };

        var countdownSep = new TextBlock
        {
            Text = "·",
            FontSize = 13,
            Foreground = _normalBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 6, 0)
        };

        // The countdown and its separator are grouped so a single Visibility switch shows or hides
        // both.
        _countdownGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Visibility = Visibility.Collapsed
        };
        _countdownGroup.Children.Add(_countdownText);
        _countdownGroup.Children.Add(countdownSep);
        panel.Children.Add(_countdownGroup);

        _noticeText = new TextBlock
        {
            Text = "",
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = _warnBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Visibility = Visibility.Collapsed
        };
        panel.Children.Add(_noticeText);

        panel.Children.Add(endLabel);
        panel.Children.Add(_countText);

        chip.Child = panel;
        Content = chip;

        // Sets the initial size from an unconstrained measure, rounded up so fractional widths do
        // not clip text; for example, 183.4 becomes 184.
        chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Width = Math.Ceiling(chip.DesiredSize.Width);
        Height = Math.Ceiling(chip.DesiredSize.Height);
    }

    public void SetDurationText(string text)
    {
        if (_durationText != null) _durationText.Text = text;
    }

    /// <summary>
    /// Null or empty text hides the group. Text starting with "剩余" gets the warning brush and any
    /// other text gets the overdue brush. Nothing is re-measured when only the text changes while
    /// the group stays visible.
    /// </summary>
    public void SetCountdownText(string text)
    {
        if (_countdownGroup == null) return;
        bool show = !string.IsNullOrEmpty(text);
        bool wasVisible = _countdownGroup.Visibility == Visibility.Visible;
        if (show)
        {
            _countdownText!.Text = text;
            _countdownText.Foreground = text.StartsWith("剩余") ? _warnBrush : _overdueBrush;
        }
        _countdownGroup.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show != wasVisible) ReMeasure(notify: true);
    }

    /// <summary>
    /// Follows the same pattern as the countdown: the last text stays in the hidden block, and only
    /// a visibility flip triggers a re-measure.
    /// </summary>
    public void SetNotice(string text)
    {
        if (_noticeText == null) return;
        bool show = !string.IsNullOrEmpty(text);
        bool wasVisible = _noticeText.Visibility == Visibility.Visible;
        if (show) _noticeText.Text = text;
        _noticeText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show != wasVisible) ReMeasure(notify: true);
    }

    /// <summary>
    /// Re-measures only when the displayed string changes. Going from 9 to 10 adds a digit, widens
    /// the chip and raises ContentWidthChanged, while 10 to 11 keeps the width and raises nothing.
    /// Color and pulse are re-evaluated on every call.
    /// </summary>
    public void SetParticipantCount(int count)
    {
        if (_countText == null) return;
        string next = count.ToString();
        if (_countText.Text != next)
        {
            _countText.Text = next;
            ReMeasure(notify: true); // 位数变化时外部需要重摆位置
        }
        if (count == 0)
        {
            _countText.Foreground = _warnBrush;
            StartPulse();
        }
        else
        {
            _countText.Foreground = _normalBrush;
            StopPulse();
        }
    }

    /// <summary>
    /// One scale animation instance drives both axes so they stay in step. Each 620 ms leg
    /// auto-reverses, giving a 1.24 s cycle that repeats until StopPulse.
    /// </summary>
    void StartPulse()
    {
        if (_pulsing) return;
        _pulsing = true;
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        var scaleAnim = new DoubleAnimation(1.0, 1.18, TimeSpan.FromMilliseconds(620))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = ease
        };
        var opacityAnim = new DoubleAnimation(1.0, 0.45, TimeSpan.FromMilliseconds(620))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = ease
        };
        _countScale!.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        _countScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        _countText!.BeginAnimation(OpacityProperty, opacityAnim);
        NordeLixLog.D("overlay: 信息条人数归零,脉冲动画启动");
    }

    /// <summary>
    /// Passing null removes the animations so the local values show again; those values are reset
    /// to 1 so the number rests at full size and full opacity.
    /// </summary>
    void StopPulse()
    {
        if (!_pulsing) return;
        _pulsing = false;
        _countScale!.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _countScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _countText!.BeginAnimation(OpacityProperty, null);
        _countScale.ScaleX = 1;
        _countScale.ScaleY = 1;
        _countText.Opacity = 1;
        NordeLixLog.D("overlay: 信息条人数恢复,脉冲动画停止");
    }

    /// 外部摆位: 传入 DIP 坐标
    public void PositionDip(double left, double top)
    {
        Left = left;
        Top = top;
    }

    /// 重测芯片尺寸(内容加载完成 / 文字宽度变化 / 显隐变化后)。
    /// notify=true 时在尺寸真的变化后触发 ContentWidthChanged(位数增减等需要外部重摆位置的场景)。
    void ReMeasure(bool notify = false)
    {
        if (Content is not Border chip) return;
        // Keeps the width from before the measure for the change check below.
        double previous = Width;
        chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = chip.DesiredSize;
        Width = Math.Ceiling(desired.Width);
        Height = Math.Ceiling(desired.Height);
        // A change under half a unit counts as none, so the region and the event are skipped;
        // Height has already been updated by then.
        if (Math.Abs(Width - previous) < 0.5) return;
        NordeLixLog.D($"overlay: 信息条重测 window={Width}x{Height} inset=({chip.DesiredSize.Width:F1}x{chip.DesiredSize.Height:F1})");
        ApplyRegion(); // 尺寸变化后重算圆角裁剪, 防止矩形背景露出
        if (notify) ContentWidthChanged?.Invoke();
    }

    void ApplyRegion()
    {
        // Returns early before SourceInitialized, while no handle exists yet.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var source = PresentationSource.FromVisual(this) as HwndSource;
        // Converts the DIP size to device pixels. At 150% scaling, a 184 by 26 window becomes 276
        // by 39 with a corner radius of 18; without a composition target, the identity matrix
        // keeps DIP values.
        var dpi = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        int w = (int)Math.Ceiling(Width * dpi.M11);
        int h = (int)Math.Ceiling(Height * dpi.M22);
        int r = (int)Math.Round(12 * dpi.M11);
        if (w <= 0 || h <= 0) return;
        // The right and bottom edges of a GDI region are exclusive, hence the +1, and the ellipse
        // arguments are diameters. Once SetWindowRgn succeeds, the system owns the region, so it
        // is not deleted here.
        IntPtr rgn = Win32.CreateRoundRectRgn(0, 0, w + 1, h + 1, r * 2, r * 2);
        Win32.SetWindowRgn(hwnd, rgn, true);
    }

    /// <summary>
    /// Hides only when visible, so repeated calls do nothing.
    /// </summary>
    public void HideOverlay()
    {
        if (IsVisible) Hide();
    }
}
