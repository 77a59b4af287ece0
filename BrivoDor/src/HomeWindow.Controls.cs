/*
 * Supplies a converter that turns a card width into a narrow-layout flag, and a native
 * child-window host clipped to a rounded rectangle. The host creates a STATIC child window under
 * the WPF parent and reapplies the rounded region on load and after each position change, so the
 * clipping follows the window's size.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrivoDor;

/// <summary>把卡片宽度转成布尔的窄卡片样式开关。</summary>
public sealed class CardNarrowConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Only widths strictly between 0 and Threshold count as narrow; with 560, a width of 400 gives
    /// true, while 560, 0 or a non-double value gives false.
    /// </summary>
    public double Threshold { get; set; } = 560;
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        value is double width && width > 0 && width < Threshold;
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) => throw new System.NotSupportedException();
}

/// <summary>媒体宿主。用 HWND Region 把子窗口裁成与 WPF 圆角一致的形状。</summary>
public sealed class HwndHostVideoView : HwndHost
{
    public double CornerRadius { get; set; }
    public HwndHostVideoView() => Loaded += (_, _) => ApplyRegion();

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        var hwnd = NordeLix.Win32.CreateWindowEx(
            0x00000004,          // WS_EX_NOPARENTNOTIFY
            "STATIC",            // predefined window class — owned by user32, no registration needed
            "",
            0x56000000,          // WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS
            0, 0, 1, 1,          // size set when WPF lays out the control
            hwndParent.Handle,   // parent HWND provided by WPF
            System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero);
        if (hwnd == System.IntPtr.Zero)
        {
            int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(err,
                $"创建视频宿主窗口失败(HWND parent=0x{hwndParent.Handle.ToInt64():X})");
        }
        return new HandleRef(this, hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd) => NordeLix.Win32.DestroyWindow(hwnd.Handle);

    protected override void OnWindowPositionChanged(Rect rcBoundingBox)
    {
        base.OnWindowPositionChanged(rcBoundingBox);
        ApplyRegion();
    }

    private void ApplyRegion()
    {
        if (Handle == System.IntPtr.Zero) return;
        // A zero or negative radius removes any region, restoring the full rectangular window.
        if (CornerRadius <= 0d) { NordeLix.Win32.SetWindowRgn(Handle, System.IntPtr.Zero, true); return; }
        NordeLix.Win32.RECT rect = default;
        // Size comes from GetWindowRect in device pixels; a failed call or an empty size leaves
        // the current region unchanged.
        if (!NordeLix.Win32.GetWindowRect(Handle, ref rect)) return;
        int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
        if (width <= 0 || height <= 0) return;
        // CornerRadius is in device-independent units while the region is in device pixels; at
        // 150% scaling a radius of 8 gives a diameter of 24.
        double scale = System.Windows.PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1d;
        int d = (int)System.Math.Round(CornerRadius * 2 * scale);
        var region = NordeLix.Win32.CreateRoundRectRgn(0, 0, width + 1, height + 1, d, d);
        NordeLix.Win32.SetWindowRgn(Handle, region, true);
    }
}
