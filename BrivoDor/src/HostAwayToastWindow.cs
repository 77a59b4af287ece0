/*
 * Shows a self-closing notice over an owner window. ShowOver builds the window through the private
 * constructor, shows it without activation and places it near the top of the owner's screen. It
 * passes the handle to Win32.TryExcludeFromCapture, then closes the window with a one-shot
 * 6-second timer. Any exception along the way is logged and swallowed, so the caller never sees a
 * failure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 参会者端的提示条:独立置顶、不激活、不接收点击的提示窗,6s 后自动消失。
/// </summary>
public sealed class HostAwayToastWindow : Window
{
    /// <summary>
    /// Private, so ShowOver is the only way to create one.
    /// </summary>
    private HostAwayToastWindow(string text)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;

        object R(object key) => Application.Current.FindResource(key);

        var border = new Border
        {
            Background = (Brush)R("PanelBg"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 12, 20, 12),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 16,
                FontWeight = FontWeights.Medium,
                Foreground = (Brush)R("TextPrimary"),
                TextWrapping = TextWrapping.Wrap,
            },
        };
        Content = border;
        // The window sizes itself to the text rather than using a fixed size.
        SizeToContent = SizeToContent.WidthAndHeight;
    }

    /// <summary>
    /// 在 <paramref name="owner"/> 所在屏顶部居中上屏,6s 后自动消失。
    /// </summary>
    public static void ShowOver(Window owner, string text)
    {
        try
        {
            var win = new HostAwayToastWindow(text);
            win.Owner = owner;
            win.Show();
            var hwnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
            // Placement and capture exclusion need a handle. Without one, the toast still shows
            // and still closes on the timer.
            if (hwnd != IntPtr.Zero)
            {
                OverlayPlacement.PlaceTopCenter(win, owner, topInsetDip: 60, insertAfter: Win32.HWND_TOPMOST);
                Win32.TryExcludeFromCapture(hwnd);
            }
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            // Stopping first makes the timer tick only once. The closure keeps both the timer and
            // the window reachable until then.
            timer.Tick += (_, _) => { timer.Stop(); win.Close(); };
            timer.Start();
            NordeLixLog.D("hostAway: 参会者端提示已上屏(6s 后自动收掉)");
        }
        catch (Exception ex) { NordeLixLog.D("hostAway: 参会者端提示上屏失败 " + ex.Message); }
    }
}
