/*
 * Shows a small topmost status strip with an optional notice followed by a timer and online-count
 * line, sized to its content. SetText and SetNotice change the text and call ReMeasure. ReMeasure
 * sizes the window to the panel's unconstrained desired size and, when the width changes, reshapes
 * the rounded window region and raises ContentWidthChanged so the host can reposition the strip
 * with PositionPhysical. Once the native handle exists, SourceInitialized requests capture
 * exclusion, makes the window click-through and applies the region.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 会议共享的状态条窗口(纯通知):内容为 <c>[通知文字] 计时 · 在线 N</c>
/// ——<see cref="SetNotice"/> 置空即收起通知段(只剩计时行)。置顶、可点透、排除屏幕捕获(WDA)、不显示在任务栏。
/// </summary>
public sealed class MeetingShareHudWindow : Window
{
    private readonly TextBlock _text;
    private readonly TextBlock _noticeText;
    private readonly Border _panel;

    /// <summary>面板宽度变化后回调(窗口自身已 <see cref="ApplyRegion"/> 重塑,回调只让宿主重新定位)。</summary>
    public event Action? ContentWidthChanged;

    public MeetingShareHudWindow()
    {
        WindowStyle = WindowStyle.None;
        // With per-pixel transparency off, the rounded corners come from the window region set in
        // ApplyRegion; the window background uses the same RGB as the panel.
        AllowsTransparency = false;
        Background = new SolidColorBrush(Color.FromRgb(0x08, 0x14, 0x20));
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        IsHitTestVisible = true;

        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The capture-exclusion result is only logged and does not change the setup that
            // follows.
            var capOk = Win32.TryExcludeFromCapture(hwnd);
            NordeLixLog.D($"meeting overlay: 信息条 WDA 排除 {(capOk ? "OK" : "FAIL")}");
            Win32.MakeClickThrough(hwnd);
            // The region is applied here because ApplyRegion returns early while there is no
            // handle, as happens during the constructor's ReMeasure.
            ApplyRegion();
        };

        Loaded += (_, _) => ReMeasure(notify: false);

        _text = new TextBlock
        {
            Text = "00:00 · 在线 1",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("CtrlNormalFg"),
            VerticalAlignment = VerticalAlignment.Center
        };

        _noticeText = new TextBlock
        {
            Text = "",
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("NetWarn"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Visibility = Visibility.Collapsed
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(_noticeText);
        stack.Children.Add(_text);
        _panel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x08, 0x14, 0x20)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 6, 12, 6),
            Child = stack
        };

        Content = _panel;
        // notify is false here and on Loaded, so ContentWidthChanged fires only for later text or
        // notice changes.
        ReMeasure(notify: false);
    }

    /// <summary>设置通知文字;null 或空串收起通知段。</summary>
    public void SetNotice(string? text)
    {
        // Hiding only collapses the notice; the old text stays in the TextBlock.
        var showNow = !string.IsNullOrEmpty(text);
        var showBefore = _noticeText.Visibility == Visibility.Visible;
        if (showNow)
            _noticeText.Text = text;
        _noticeText.Visibility = showNow ? Visibility.Visible : Visibility.Collapsed;

        // 通知文字出现/消失必然改面板总宽 → 复用 ReMeasure 重塑窗口区域 + 回调宿主
        if (showNow != showBefore)
            ReMeasure(notify: true);
    }

    public void SetText(string text)
    {
        if (_text.Text == text)
            return;
        _text.Text = text;
        // 每次文字真的变才重测，尺寸不变就直接返回（不抖）。
        ReMeasure(notify: true);
    }

    /// <summary>以"当前内容意愿宽度"(Measure 不受窗口 Width 箝制)为准,尺寸变了才重塑窗口区域。</summary>
    private void ReMeasure(bool notify)
    {
        // Window.Width starts as NaN, and NaN fails the comparison below, so the first call always
        // applies the region.
        var oldWidth = Width;
        _panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Rounding up to whole DIPs absorbs small changes: a desired width of 143.2 becomes 144,
        // and a later 143.7 also gives 144, so no reshaping follows.
        Width = Math.Ceiling(_panel.DesiredSize.Width);
        Height = Math.Ceiling(_panel.DesiredSize.Height);
        if (Math.Abs(Width - oldWidth) < 0.5)
            return;

        ApplyRegion();
        // 宽度变化 = 计时文字或通知段变化 → 让宿主重新定位
        if (notify)
            ContentWidthChanged?.Invoke();
    }

    public void PositionPhysical(int x, int y)
    {
        var source = PresentationSource.FromVisual(this) as HwndSource;
        // Physical pixels times TransformFromDevice; the identity matrix is used before the window
        // has a source.
        var transform = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Left = x * transform.M11;
        Top = y * transform.M22;
    }

    /// <summary>
    /// Removes all ContentWidthChanged subscribers, so later resizes call no host code.
    /// </summary>
    public void Detach() => ContentWidthChanged = null;

    private void ApplyRegion()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        var source = PresentationSource.FromVisual(this) as HwndSource;
        var transform = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        // At 150% M11 is 1.5, so a Width of 144 gives 216 px and the 12 DIP radius gives 18 px.
        // That radius is passed as a 36 px ellipse because CreateRoundRectRgn takes the corner
        // ellipse size.
        var widthPx = (int)Math.Ceiling(Width * transform.M11);
        var heightPx = (int)Math.Ceiling(Height * transform.M22);
        var radius = (int)Math.Round(12 * transform.M11);
        if (widthPx <= 0 || heightPx <= 0)
            return;
        var region = Win32.CreateRoundRectRgn(0, 0, widthPx + 1, heightPx + 1, radius * 2, radius * 2);
        // Once SetWindowRgn succeeds the system owns the region, so it is not deleted here; true
        // asks for a redraw.
        Win32.SetWindowRgn(hwnd, region, true);
    }
}
