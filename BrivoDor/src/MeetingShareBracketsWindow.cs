/*
 * Covers a screen rectangle with a CornerBrackets overlay that stays on top, takes no focus and
 * lets mouse input pass through to what lies beneath. The host gives the rectangle in physical
 * pixels. ShowAtPhysical converts it to DIPs, shows the window if needed, and converts again once
 * a presentation source exists.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using BrivoDor.UI;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 会议共享区四角的角标窗口(内容为 CornerBrackets)。
/// 置顶、可点透、不激活、不显示在任务栏,尺寸/位置随共享区变更跟随。
/// </summary>
public sealed class MeetingShareBracketsWindow : Window
{
    public MeetingShareBracketsWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        IsHitTestVisible = false;
        Content = new CornerBrackets();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var hwnd = new WindowInteropHelper(this).Handle;
        // Extended styles need the native handle, which exists from SourceInitialized on.
        // WS_EX_TRANSPARENT passes mouse input through, and WS_EX_NOACTIVATE keeps clicks from
        // activating the window.
        if (hwnd == IntPtr.Zero)
            return;
        var ex = Win32.GetWindowLong(hwnd, Win32.GWL_EXSTYLE);
        ex |= Win32.WS_EX_TRANSPARENT | Win32.WS_EX_NOACTIVATE;
        Win32.SetWindowLong(hwnd, Win32.GWL_EXSTYLE, ex);
        // SWP_FRAMECHANGED makes the changed style take effect without moving or resizing the
        // window.
        Win32.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_NOACTIVATE | Win32.SWP_FRAMECHANGED);
    }

    /// <summary>按物理像素矩形定位(换算为 DIP)。</summary>
    public void PositionPhysical(int x, int y, int width, int height)
    {
        var source = PresentationSource.FromVisual(this) as HwndSource;
        // Before the window has a source, the identity matrix is used, so pixels are taken as
        // DIPs. At 125% scaling M11 is 0.8, so x = 1000 becomes Left = 800.
        var transform = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Left = x * transform.M11;
        Top = y * transform.M22;
        Width = width * transform.M11;
        Height = height * transform.M22;
    }

    public void ShowAtPhysical(int x, int y, int width, int height)
    {
        PositionPhysical(x, y, width, height);
        if (!IsVisible)
            Show();
        // The second pass corrects the first, which used the identity fallback if the window had
        // never been shown.
        if (PresentationSource.FromVisual(this) is not null)
            PositionPhysical(x, y, width, height);
    }
}
