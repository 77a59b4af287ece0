/*
 * The annotation toolbar: tools, colours, stroke widths, undo/redo/clear/delete, the
 * "participants may annotate" toggle and close. Each user action raises its event; the owner
 * (classroom or floating toolbar window) forwards it to the annotation service. Stroke widths are
 * fractions of the shared picture's width, as ScreenAnnotationService takes them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NordeLix;

namespace BrivoDor;

public sealed class AnnotationToolbarControl : UserControl
{
    public static readonly Color DefaultColor = Color.FromRgb(0xFF, 0x3B, 0x30);
    private static readonly Color[] Colors =
    {
        DefaultColor, Color.FromRgb(0xFF, 0xCC, 0x00), Color.FromRgb(0x34, 0xC7, 0x59),
        Color.FromRgb(0x00, 0x7A, 0xFF), Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x1C, 0x1C, 0x1E),
    };
    private static readonly (string Label, double Width)[] Widths = { ("细", 0.005), ("中", 0.01), ("粗", 0.02) };
    private static readonly (AnnotationTool Tool, string Label)[] Tools =
    {
        (AnnotationTool.Select, "选择"), (AnnotationTool.Pen, "画笔"), (AnnotationTool.Text, "文字"),
        (AnnotationTool.Line, "直线"), (AnnotationTool.Arrow, "箭头"), (AnnotationTool.Rect, "矩形"),
        (AnnotationTool.Ellipse, "椭圆"), (AnnotationTool.Laser, "激光笔"), (AnnotationTool.Eraser, "橡皮"),
    };

    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 4) };
    private readonly List<(AnnotationTool Tool, ToggleButton Button)> _toolButtons = new();
    private readonly ToggleButton _allow = new() { Content = "允许学员标注", Margin = new Thickness(6, 0, 0, 0) };
    private readonly Button _clear = new() { Content = "清空", Margin = new Thickness(2, 0, 0, 0) };
    private AnnotationTool _defaultTool = AnnotationTool.Pen;

    public event Action<AnnotationTool>? ToolChanged;
    public event Action<Color>? ColorChanged;
    public event Action<double>? StrokeWidthChanged;
    public event Action<bool>? AllowParticipantToggled;
    public event Action? UndoRequested;
    public event Action? RedoRequested;
    public event Action? ClearRequested;
    public event Action? DeleteSelectedRequested;
    public event Action? CloseRequested;

    public AnnotationToolbarControl()
    {
        foreach (var (tool, label) in Tools)
        {
            var b = new ToggleButton { Content = label, Margin = new Thickness(2, 0, 0, 0) };
            b.Click += (_, _) => SelectTool(tool, notify: true);
            _toolButtons.Add((tool, b));
            _row.Children.Add(b);
        }
        foreach (var color in Colors)
        {
            var swatch = new Button { Width = 20, Height = 20, Margin = new Thickness(4, 0, 0, 0), Background = new SolidColorBrush(color) };
            swatch.Click += (_, _) => { SelectedColor = color; ColorChanged?.Invoke(color); };
            _row.Children.Add(swatch);
        }
        foreach (var (label, width) in Widths)
        {
            var b = new Button { Content = label, Margin = new Thickness(4, 0, 0, 0) };
            b.Click += (_, _) => { CurrentStrokeWidth = width; StrokeWidthChanged?.Invoke(width); };
            _row.Children.Add(b);
        }
        AddButton("撤销", () => UndoRequested?.Invoke());
        AddButton("重做", () => RedoRequested?.Invoke());
        AddButton("删除", () => DeleteSelectedRequested?.Invoke());
        _clear.Click += (_, _) => ClearRequested?.Invoke();
        _row.Children.Add(_clear);
        _allow.Click += (_, _) => AllowParticipantToggled?.Invoke(_allow.IsChecked == true);
        _row.Children.Add(_allow);
        AddButton("关闭", () => CloseRequested?.Invoke());
        PanelBorder = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x1C, 0x1C, 0x1E)),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(6),
            Child = _row,
        };
        Content = PanelBorder;
        SelectTool(_defaultTool, notify: false);
    }

    /// <summary>The panel's frame; the floating window drags by it.</summary>
    public Border PanelBorder { get; }

    /// <summary>Width the buttons need, once measured; 0 before.</summary>
    public double ContentWidth => PanelBorder.ActualWidth;

    public AnnotationTool CurrentTool { get; private set; }

    public Color SelectedColor { get; private set; } = DefaultColor;

    public double CurrentStrokeWidth { get; private set; } = 0.01;

    /// <summary>The tool selected when the toolbar opens; setting it selects it without an event.</summary>
    public AnnotationTool DefaultTool
    {
        get => _defaultTool;
        set { _defaultTool = value; SelectTool(value, notify: false); }
    }

    public bool ShowAllowToggle
    {
        get => _allow.Visibility == Visibility.Visible;
        set => _allow.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SelectTool(AnnotationTool tool) => SelectTool(tool, notify: false);

    public void SetAllowParticipant(bool allowed) => _allow.IsChecked = allowed;

    /// <summary>A participant's toolbar: no permission toggle and no clearing of everyone's marks.</summary>
    public void ApplyCompactMode()
    {
        ShowAllowToggle = false;
        _clear.Visibility = Visibility.Collapsed;
    }

    public void Detach()
    {
        ToolChanged = null;
        ColorChanged = null;
        StrokeWidthChanged = null;
        AllowParticipantToggled = null;
        UndoRequested = null;
        RedoRequested = null;
        ClearRequested = null;
        DeleteSelectedRequested = null;
        CloseRequested = null;
    }

    private void SelectTool(AnnotationTool tool, bool notify)
    {
        CurrentTool = tool;
        foreach (var (t, b) in _toolButtons) b.IsChecked = t == tool;
        if (notify) ToolChanged?.Invoke(tool);
    }

    private void AddButton(string label, Action click)
    {
        var b = new Button { Content = label, Margin = new Thickness(2, 0, 0, 0) };
        b.Click += (_, _) => click();
        _row.Children.Add(b);
    }
}
