/*
 * Holds shared size constants for the classroom control dock, tray and video cards, and helpers
 * that style dock buttons. Dock sizing is picked from the window size through DockMetrics. A
 * button's colours come from mapping its exact label text to a DockState and then resolving
 * brushes. Brushes are looked up as application resources first. A missing resource, a resource
 * that is not a Brush, or no Application falls back to a new SolidColorBrush parsed from the
 * design hex value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrivoDor;

public static class ClassroomUiMetrics
{
    public const double DockRegularHeight = 78;
    public const double DockRegularCircle = 44;
    public const double DockRegularLabel = 12;
    public const double DockCompactHeight = 58;
    public const double DockCompactCircle = 34;
    public const double DockCompactLabel = 11.5;
    public const double DockMiniHeight = 42;
    public const double DockMiniCircle = 30;
    /// <summary>
    /// The mini size uses a label size of 0.
    /// </summary>
    public const double DockMiniLabel = 0;
    public const double DockCircleBorder = 1;

    public const double TrayRegularHeight = 56;
    public const double TrayRegularButton = 42;
    public const double TrayCompactHeight = 42;
    public const double TrayCompactButton = 30;
    public const double TrayAboveDockGap = 8;

    public const double VideoCardWidth = 236;
    public const double VideoCardRadius = 18;
    public const double VideoHeaderHeight = 32;
    public const double VideoTileWidth = 220;
    public const double VideoTileHeight = 165;
    public const double VideoTileGap = 8;
    public const double VideoCardPadding = 8;
    public const double VideoCapsuleWidth = 58;
    public const double VideoCapsuleRadius = 22;
    public const double VideoAvatarSize = 34;

    public const double DragThreshold = 4;
    public const double PanelDotSize = 8;

    public enum DockState { Normal, On, Off, Danger }
    public static void ApplyButtonState(Button button, DockState state)
    {
        // Each state pairs a resource key with a hex fallback for both background and foreground.
        // Any undefined enum value falls through to the Normal colours.
        var (background, backgroundFallback, foreground, foregroundFallback) = state switch
        {
            DockState.On => ("CtrlStateOnBg", "#0091DB", "CtrlStateOnFg", "#FFFFFF"),
            DockState.Off => ("CtrlStateOffBg", "#29DE5A4B", "CtrlStateOffFg", "#FF9C8C"),
            DockState.Danger => ("CtrlStateDangerBg", "#DE5A4B", "CtrlStateDangerFg", "#FFFFFF"),
            _ => ("CtrlNormalBg", "#24405A", "CtrlStateNormalFg", "#EAF4F7"),
        };
        // A brush built from a fallback is new on each call, not shared between buttons.
        button.Background = Brush(background, backgroundFallback);
        button.Foreground = Brush(foreground, foregroundFallback);
    }
    /// <summary>
    /// Matching is exact and ordinal. Several labels map to the same state, and any unlisted or
    /// changed label text gets Normal.
    /// </summary>
    public static DockState StateForLabel(string label) => label switch
    {
        "静音麦克风" or "关闭摄像头" => DockState.On,
        "打开摄像头" or "取消静音" => DockState.Off,
        "停止共享" or "停止接收" or "关闭标注" or "退出标注" or "结束标注" or "已举手" => DockState.On,
        "参会者举手" => DockState.Danger,
        _ => DockState.Normal,
    };
    public static (double Height, double Circle, double Gap, double Label, double Margin, double Padding, bool CompactUtils)
        DockMetrics(double width, double height)
    {
        // Mini implies compact. For example, 800×600 is compact (height 58, circle 34, gap 17,
        // label 11.5, margin 8, padding 12, CompactUtils false). 1280×720 is regular, and 600×900
        // is mini because its width is below 640.
        var mini = width < 640 || height < 420;
        var compact = mini || width < 960 || height < 640;
        var selected = mini
            ? (DockMiniHeight, DockMiniCircle, 16.0, DockMiniLabel, 6.0, 8.0, true)
            : compact
                ? (DockCompactHeight, DockCompactCircle, 17.0, DockCompactLabel, 8.0, 12.0, false)
                : (DockRegularHeight, DockRegularCircle, 20.0, DockRegularLabel, 10.0, 16.0, false);
        // The positional items are copied into the named result in order, so the tuple literals
        // above must keep the same element order.
        return (selected.Item1, selected.Item2, selected.Item3, selected.Item4, selected.Item5, selected.Item6, selected.Item7);
    }
    /// <summary>Resolves a NordeLix resource first and keeps the design value as fallback.</summary>
    public static Brush Brush(string key, string fallbackHex) =>
        Application.Current?.TryFindResource(key) as Brush
        ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
    /// <summary>
    /// Starts collapsed and ignores hit testing, so the caller must show it and it never takes
    /// clicks from the control it overlays. It sits in the top-right corner with a 1-unit inset.
    /// </summary>
    public static Ellipse CreatePanelDot(double strokeThickness = 2) =>
        new()
        {
            Width = PanelDotSize,
            Height = PanelDotSize,
            Fill = Brush("CtrlStatePanelDot", "#38B6F2"),
            Stroke = Brush("CtrlPanelDotRing", "#12293B"),
            StrokeThickness = strokeThickness,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 1, 0),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
}

/// <summary>Placement of the chat panel docked at the classroom canvas's top-right corner.</summary>
public static class OutgoingChatDock
{
    /// <summary>Gap between the panel and the canvas's right edge, in DIP.</summary>
    public const double CanvasTopRightInset = 12;
}
