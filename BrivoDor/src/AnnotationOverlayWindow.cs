/*
 * Hosts an annotation layer and corner brackets in a borderless, transparent, topmost window. The
 * window is placed using physical screen pixels, which are converted to WPF units through the
 * window's DPI matrix. Once the native handle exists, the extended window style is set from the
 * stored click-through flag. Unless exclusion was turned off, the window is also asked to be left
 * out of screen capture, before it is first shown. SetClickThrough switches between passing clicks
 * through and catching them, while ActivateForTextInput and RestoreNoActivate switch keyboard
 * focus on and off. ShowAtPhysical records the last frame so that a DPI change can apply it again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// Прозрачное окно поверх экрана для слоя аннотаций. По умолчанию окно исключается из захвата
/// экрана (WDA_EXCLUDEFROM_CAPTURE) сразу при инициализации источника, до первого показа.
/// </summary>
public sealed class AnnotationOverlayWindow : Window
{
    /// <summary>
    /// These are the Win32 GWL_EXSTYLE index, the WS_EX_TRANSPARENT and WS_EX_NOACTIVATE style
    /// bits, and the SetWindowPos flags used with the raw native calls below.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x00000020L;
    private const long WsExNoActivate = 0x08000000L;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpFrameChanged = 0x0020;
    private const uint SwpShowWindow = 0x0040;

    public AnnotationOverlay Overlay { get; }
    private readonly CornerBrackets _brackets;
    /// <summary>
    /// Starts as true, so the first ApplyClickThrough makes the window pass clicks through unless
    /// SetClickThrough(false) was called earlier. Calls made before the handle exists only store
    /// this flag.
    /// </summary>
    private bool _clickThrough = true;
    /// <summary>false → WDA не ставим: overlay попадает в захват, и штрихи уходят в общий поток.</summary>
    private readonly bool _excludeFromCapture;
    /// <summary>
    /// Keeps its default zero width until ShowAtPhysical runs, and the DPI handler uses a width
    /// above zero to decide whether to reposition.
    /// </summary>
    private System.Windows.Int32Rect _lastFrame;

    public AnnotationOverlayWindow(AnnotationOverlay overlay, bool excludeFromCapture = true, bool showBrackets = true)
    {
        _excludeFromCapture = excludeFromCapture;
        Overlay = overlay;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        IsHitTestVisible = true;

        // The brackets are added first, so the overlay is drawn above them in the Grid and gets
        // hit tests first.
        var root = new Grid();
        _brackets = new CornerBrackets();
        root.Children.Add(_brackets);
        root.Children.Add(Overlay);
        _brackets.Visibility = showBrackets ? Visibility.Visible : Visibility.Collapsed;
        Content = root;

        DpiChanged += (_, _) =>
        {
            // После смены DPI заново выставить позицию по последнему кадру в физических пикселях.
            Dispatcher.BeginInvoke(() =>
            {
                if (_lastFrame.Width > 0) PositionPhysical(_lastFrame.X, _lastFrame.Y, _lastFrame.Width, _lastFrame.Height);
            });
        };

        SourceInitialized += (_, _) =>
        {
            // ApplyClickThrough применит актуальный режим клик-сквозности из _clickThrough.
            ApplyClickThrough();
            if (!_excludeFromCapture)
            {
                NordeLixLog.D("overlay: 会议共享者标注层不排除采集(墨迹要进共享流)");
                return;
            }
            // The result is only logged, so if exclusion fails the window stays visible to capture
            // without any exception.
            var ok = Win32.TryExcludeFromCapture(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            NordeLixLog.D($"overlay: 覆盖层 WDA 排除 {(ok ? "OK" : "FAIL(分层窗口,Win10<24H2 不支持)")}");
        };
    }

    public void SetBracketsVisible(bool visible) =>
        _brackets.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Переводит физические пиксели в единицы окна через текущую DPI-матрицу.</summary>
    public void PositionPhysical(int x, int y, int width, int height)
    {
        var src = PresentationSource.FromVisual(this) as HwndSource;
        // Falls back to identity before a presentation source exists, so pixels then map 1:1. At
        // 150% scale M11 is 1/1.5, so x=1920 becomes Left=1280.
        var m = src?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Left = x * m.M11;
        Top = y * m.M22;
        Width = width * m.M11;
        Height = height * m.M22;
    }

    // true — мышь проходит сквозь окно, false — окно ловит клики.
    public void SetClickThrough(bool through)
    {
        _clickThrough = through;
        ApplyClickThrough();
    }

    /// <summary>Для ввода текста: взять фокус на себя; вернуть прежний режим — <see cref="RestoreNoActivate"/>.</summary>
    public void ActivateForTextInput()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var ex = Win32.GetWindowLong(hwnd, GwlExStyle);
        ex &= ~WsExNoActivate; // окно может получить фокус
        Win32.SetWindowLong(hwnd, GwlExStyle, ex);
        // Raises the window to the top of the topmost group and shows it without moving or
        // resizing it. It is then brought to the foreground so that keystrokes reach it.
        Win32.SetWindowPos(hwnd, Win32.HWND_TOPMOST, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow);
        Win32.SetForegroundWindow(hwnd);
    }

    public void RestoreNoActivate()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var ex = Win32.GetWindowLong(hwnd, GwlExStyle);
        // Leaves WS_EX_TRANSPARENT unchanged, so the click mode is kept, and unlike
        // ApplyClickThrough no SetWindowPos follows.
        ex |= WsExNoActivate; // снова без активации — фокус остаётся у приложения под окном
        Win32.SetWindowLong(hwnd, GwlExStyle, ex);
    }

    private void ApplyClickThrough()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // There is no handle before SourceInitialized, so the method returns here and the stored
        // flag is applied once the handle exists.
        if (hwnd == IntPtr.Zero) return;
        var ex = Win32.GetWindowLong(hwnd, GwlExStyle);
        if (_clickThrough)
            ex |= WsExTransparent | WsExNoActivate; // мышь проходит мимо окна
        else
            ex &= ~WsExTransparent; // окно ловит события мыши; WS_EX_NOACTIVATE при этом остаётся
        Win32.SetWindowLong(hwnd, GwlExStyle, ex);
        // SWP_FRAMECHANGED makes Windows take up the rewritten extended style without moving,
        // resizing or activating the window.
        Win32.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpFrameChanged);
        NordeLixLog.D($"overlay: 覆盖层点击样式 through={_clickThrough} ex=0x{ex:X8}");
    }

    public void ShowAtPhysical(int x, int y, int width, int height)
    {
        // The frame is stored before positioning, so that a later DPI change can reapply it.
        _lastFrame = new System.Windows.Int32Rect(x, y, width, height);
        PositionPhysical(x, y, width, height);
        if (!IsVisible) Show();
        // Restores a minimized window so that the overlay actually appears over the frame.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // После Show() у окна есть PresentationSource — пересчитать позицию с актуальной DPI-матрицей.
        if (PresentationSource.FromVisual(this) is not null) PositionPhysical(x, y, width, height);
    }

    public void HideOverlay()
    {
        // Only hides the window; the handle, styles and last frame are kept, so ShowAtPhysical can
        // bring it back.
        if (IsVisible) Hide();
    }
}
