/*
 * Wraps AnnotationToolbarControl in a borderless topmost window and re-exposes its events, so
 * callers subscribe to the window rather than the control. Once a handle exists, the window passes
 * it to Win32.TryExcludeFromCapture and clips itself to a capsule region. That region is redone on
 * Loaded and on every size change, and the width is then fitted to the toolbar's measured content.
 * Dragging the panel border moves the window, and Detach drops every forwarded subscriber and
 * detaches the toolbar.
 */
using System.Windows;
using System.Windows.Media;
using NordeLix;

namespace BrivoDor;

public partial class FloatingToolbarWindow : Window
{
    public FloatingToolbarWindow()
    {
        InitializeComponent();
        AppIcon.Apply(this);
        Toolbar.DefaultTool = AnnotationTool.Text;
        // Each handler reads this window's event when it fires, so subscribers added after
        // construction are still reached.
        Toolbar.ToolChanged += tool => ToolChanged?.Invoke(tool);
        Toolbar.ColorChanged += color => ColorChanged?.Invoke(color);
        Toolbar.AllowParticipantToggled += allowed =>
        {
            AllowParticipantToggled?.Invoke(allowed);
            // 徽标文字切换会改变 ContentWidth 测量值，布局刷新后重新贴合内容宽。
            Dispatcher.BeginInvoke(new Action(FitWidthToContent));
        };
        Toolbar.UndoRequested += () => UndoRequested?.Invoke();
        Toolbar.RedoRequested += () => RedoRequested?.Invoke();
        Toolbar.ClearRequested += () => ClearRequested?.Invoke();
        Toolbar.DeleteSelectedRequested += () => DeleteSelectedRequested?.Invoke();
        Toolbar.CloseRequested += () => CloseRequested?.Invoke();
        SourceInitialized += (_, _) =>
        {
            // SourceInitialized is the first point where the handle exists, so capture exclusion
            // and the first region are set here.
            var ok = Win32.TryExcludeFromCapture(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            NordeLixLog.D("overlay: 工具条 WDA 排除 " + (ok ? "OK" : "FAIL"));
            ApplyRegion();
        };
        Loaded += (_, _) =>
        {
            ApplyRegion();
            // 用实测内容宽度收口窗口宽。
            FitWidthToContent();
        };
        SizeChanged += (_, _) => ApplyRegion();
        Toolbar.PanelBorder.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove works only while the left button is down, hence the state check.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        };
    }

    /// <summary>按 AnnotationToolbarControl 的实测内容宽度(ContentWidth + 18)
    /// 把窗口宽贴准,上取整防亚像素;仅宽度,高/左/顶仍由各定位方法管。</summary>
    private void FitWidthToContent()
    {
        // A ContentWidth of 0 means nothing has been measured yet, so the width is left alone. For
        // example, 512.3 becomes Ceiling(530.3) = 531.
        if (Toolbar.ContentWidth > 0)
            Width = Math.Ceiling(Toolbar.ContentWidth + 18);
    }

    /// <summary>按窗口的物理像素尺寸设置圆角窗口区域,圆角半径为高度的一半。</summary>
    private void ApplyRegion()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before the handle exists there is nothing to clip. SourceInitialized calls this again
        // once it does.
        if (hwnd == IntPtr.Zero) return;
        var m = (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)
                    ?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        var pw = (int)Math.Ceiling(Width * m.M11);
        var ph = (int)Math.Ceiling(Height * m.M22);
        // The ellipse diameter r*2 equals the physical height, so both ends are semicircles.
        // Height 72 at 125% gives ph = 90 and a 90-pixel ellipse.
        var r = (int)Math.Round(Height * m.M22 / 2.0);
        if (pw <= 0 || ph <= 0) return;
        var rgn = Win32.CreateRoundRectRgn(0, 0, pw + 1, ph + 1, r * 2, r * 2);
        Win32.SetWindowRgn(hwnd, rgn, true);
    }

    public AnnotationTool CurrentTool => Toolbar.CurrentTool;
    private bool _showAllowToggle = true;
    /// <summary>
    /// The getter returns the stored value, not the toolbar's. The setter pushes each change into
    /// the toolbar.
    /// </summary>
    public bool ShowAllowToggle { get => _showAllowToggle; set { _showAllowToggle = value; Toolbar.ShowAllowToggle = value; } }

    /// <summary>按物理像素框定位到其底部居中:
    /// DPI 转换用乘除而非加减。</summary>
    public void PositionAtBottomCenter(Int32Rect physicalFrame)
    {
        // TransformFromDevice scales physical pixels down to DIPs, so dividing the DIP size by it
        // yields physical pixels. Centering happens in physical pixels, and the result is
        // multiplied back. At 150% (factor 2/3), Width 600 becomes 900 px. A frame at X 0 with
        // width 1920 gives (1920 − 900) / 2 = 510 px, so Left = 340.
        var dpi = PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource src
            ? src.CompositionTarget.TransformFromDevice
            : System.Windows.Media.Matrix.Identity;
        var dpiX = dpi.M11 > 0.0001 ? dpi.M11 : 1.0;
        var dpiY = dpi.M22 > 0.0001 ? dpi.M22 : 1.0;
        var widthDip = Width / dpiX;
        var heightDip = Height / dpiY;
        var xDip = physicalFrame.X + (physicalFrame.Width - widthDip) / 2.0;
        // The toolbar's bottom edge sits 78 physical pixels (18 + 60) above the frame's bottom.
        var yDip = physicalFrame.Y + physicalFrame.Height - heightDip - 18.0 - 60.0;
        Left = xDip * dpiX;
        Top = yDip * dpiY;
    }

    public void PositionAboveWindow(Window bar)
    {
        // Skipped when the bar is null, hidden or has no positive size. Otherwise the toolbar is
        // centered over it with an 8-DIP gap.
        if (bar == null || !bar.IsVisible || bar.Width <= 0 || bar.Height <= 0) return;
        Left = bar.Left + (bar.Width - Width) / 2.0;
        Top = bar.Top - Height - 8.0;
    }

    public void SelectTool(AnnotationTool tool)
    {
        Toolbar.SelectTool(tool);
    }

    public Color SelectedColor => Toolbar.SelectedColor;

    /// <summary>当前的笔画粗细。</summary>
    public double CurrentStrokeWidth => Toolbar.CurrentStrokeWidth;

    /// <summary>用户在面板上主动改了粗细。</summary>
    public event Action<double>? StrokeWidthChanged
    {
        // Subscriptions go straight to the toolbar, so this window's Detach does not clear them
        // itself.
        add => Toolbar.StrokeWidthChanged += value;
        remove => Toolbar.StrokeWidthChanged -= value;
    }

    public void SetAllowParticipant(bool allowed)
    {
        Toolbar.SetAllowParticipant(allowed);
    }

    public event Action<AnnotationTool>? ToolChanged;
    public event Action<Color>? ColorChanged;
    public event Action<bool>? AllowParticipantToggled;
    public event Action? UndoRequested;
    public event Action? RedoRequested;
    public event Action? ClearRequested;
    public event Action? DeleteSelectedRequested;
    public event Action? CloseRequested;

    public void Detach()
    {
        ToolChanged = null;
        ColorChanged = null;
        AllowParticipantToggled = null;
        UndoRequested = null;
        RedoRequested = null;
        ClearRequested = null;
        DeleteSelectedRequested = null;
        CloseRequested = null;
        Toolbar.Detach();
    }
}
