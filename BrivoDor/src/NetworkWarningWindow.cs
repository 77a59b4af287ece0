/*
 * Hosts a NetworkQualityBanner in a topmost, click-through window that requests exclusion from
 * screen capture and sizes itself to the banner. ReMeasure sets the size from the banner's
 * unconstrained desired size. When the width changes, it reshapes the rounded window region and
 * raises ContentWidthChanged, so the host can move the window with PositionDip, which works in
 * DIPs.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using NordeLix;
using BrivoDor.UI;

namespace BrivoDor;

/// <summary>
/// 「上课时网络不佳」提示层的窗口,内容为 <see cref="NetworkQualityBanner"/>。
/// 置顶、可点透、排除屏幕捕获(WDA)、不显示在任务栏;窗口尺寸随内容自适应。
/// </summary>
public sealed class NetworkWarningWindow : Window
{
    public event Action? ContentWidthChanged;

    public NetworkWarningWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;
        // With AllowsTransparency off, the corners are cut by the window region from ApplyRegion
        // rather than drawn transparent.
        Background = WarnBg;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        IsHitTestVisible = true;

        // MaxWidth caps the banner at 560 DIPs, so even the unbounded Measure in ReMeasure never
        // yields a wider window.
        var banner = new NetworkQualityBanner { Compact = false, MaxWidth = 560 };
        Content = banner;
        _banner = banner;

        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            var capOk = Win32.TryExcludeFromCapture(hwnd);
            NordeLixLog.D($"overlay: 网络不佳提示 WDA 排除 {(capOk ? "OK" : "FAIL")}");
            Win32.MakeClickThrough(hwnd);
            // The region needs the handle, so it is applied here as well as after each width
            // change.
            ApplyRegion();
        };

        // 始终用"当前内容意愿宽度"重标窗口(ApplyRegion 用 Width 算物理矩形)
        Loaded += (_, _) => ReMeasure();
    }

    /// <summary>按 DIP 坐标定位窗口左上角。</summary>
    public void PositionDip(double left, double top)
    {
        Left = left;
        Top = top;
    }

    /// <summary>
    /// 把窗口按「内容意愿尺寸」重定尺寸、重标窗口区域。
    /// Measure 用无界宽度(不受窗口 Width 箝制),得到内容真正意愿宽度;
    /// 只在宽度真的变化时重标区域并回调,避免反复重测。
    /// </summary>
    public void ReMeasure()
    {
        var banner = _banner;
        if (banner is null)
            return;

        // Width is NaN before the first call, so the first ReMeasure always reshapes and notifies.
        // Unlike the status strip, every width change notifies, including the one from Loaded.
        var oldWidth = Width;
        banner.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Width = Math.Ceiling(banner.DesiredSize.Width);
        Height = Math.Ceiling(banner.DesiredSize.Height);
        if (Math.Abs(Width - oldWidth) < 0.5)
            return; // 尺寸没变化 → 无需重标

        ApplyRegion();
        ContentWidthChanged?.Invoke();
    }

    /// <summary>可见时隐藏窗口。</summary>
    public void HideOverlay()
    {
        // Hide keeps the window and its handle, so the styles and region set earlier remain for
        // the next Show.
        if (IsVisible)
            Hide();
    }

    /// <summary>Width/Height 是 DIP,×M11 换物理像素,按当前尺寸设圆角窗口区域。</summary>
    private void ApplyRegion()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        var source = PresentationSource.FromVisual(this) as HwndSource;
        var transform = source?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        // At 125% M11 is 1.25, so a 300 DIP width becomes 375 px and the 12 DIP radius becomes 15
        // px.
        var widthPx = (int)Math.Ceiling(Width * transform.M11);
        var heightPx = (int)Math.Ceiling(Height * transform.M22);
        var radius = (int)Math.Round(12 * transform.M11);
        if (widthPx <= 0 || heightPx <= 0)
            return;
        var region = Win32.CreateRoundRectRgn(0, 0, widthPx + 1, heightPx + 1, radius * 2, radius * 2);
        Win32.SetWindowRgn(hwnd, region, true);
    }

    private readonly NetworkQualityBanner? _banner;

    private static readonly Brush WarnBg = new SolidColorBrush(Color.FromRgb(0x24, 0x1D, 0x10));
    private static readonly Brush WarnBorder = new SolidColorBrush(Color.FromRgb(0x6A, 0x51, 0x26));
    private static readonly Brush WarnText = new SolidColorBrush(Color.FromRgb(0xF5, 0xBD, 0x63));
}
