/*
 * The drawing surface of a screen annotation. Objects are kept in normalized coordinates (0~1) of
 * the video area, which is the largest rectangle of the video's aspect that fits the element. The
 * mouse drives the current tool and every finished drawing is handed to the service through the
 * callbacks; the service sends it and later hands the updated list back through SetObjects.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NordeLix;

public sealed class AnnotationOverlay : FrameworkElement
{
    const int LaserFadeMs = 1200;
    const double HitTolerancePx = 6;

    public bool CanEdit { get; set; } = true;
    public AnnotationTool CurrentTool { get; set; } = AnnotationTool.Pen;
    public Color StrokeColor { get; set; } = Colors.Red;
    /// <summary>Stroke width as a fraction of the video width.</summary>
    public double StrokeWidth { get; set; } = 0.004;
    public Func<string> IdProvider { get; set; } = () => Guid.NewGuid().ToString("N");

    public Action<AnnotationObject>? OnStrokeCompleted;
    public Action<PenObject>? OnPenStrokeBegan;
    public Action<PenObject>? OnPenInk;
    public Action? OnPenStrokeEnded;
    public Action<AnnotationObject>? OnShapeCompleted;
    public Action<AnnotationObject>? OnTextCompleted;
    public Action<string>? OnErase;
    public Action<AnnotationObject>? OnMoveStarted;
    public Action<AnnotationObject>? OnSelectMove;
    public Action<List<Point>, Color, int>? OnLaser;

    List<AnnotationObject> _objects = new();
    int _videoW, _videoH;
    PenObject? _pen;
    ShapeObject? _shape;
    TextObject? _text;
    string? _selectedId;
    Point? _moveFrom;
    Vector _moveBy;
    bool _moveStarted;
    readonly List<(Point Point, long At)> _laser = new();
    List<Point> _remoteLaser = new();
    Color _remoteLaserColor;
    readonly DispatcherTimer _remoteLaserTimer = new();

    public AnnotationOverlay()
    {
        Focusable = true;
        _remoteLaserTimer.Tick += (_, _) =>
        {
            _remoteLaserTimer.Stop();
            _remoteLaser = new();
            InvalidateVisual();
        };
    }

    public void SetObjects(List<AnnotationObject> objects)
    {
        _objects = new List<AnnotationObject>(objects);
        if (_selectedId != null && _objects.All(o => o.Id != _selectedId)) _selectedId = null;
        InvalidateVisual();
    }

    public void SetVideoSize(int width, int height)
    {
        _videoW = width; _videoH = height;
        InvalidateVisual();
    }

    public string? SelectedObjectId() => _selectedId;

    /// <summary>Drops the text being typed without committing it.</summary>
    public void DismissTextField()
    {
        if (_text == null) return;
        _text = null;
        InvalidateVisual();
    }

    /// <summary>Drops every unfinished drawing, selection and laser trail.</summary>
    public void ResetDraftState()
    {
        if (_pen != null) OnPenStrokeEnded?.Invoke();
        _pen = null; _shape = null; _text = null;
        _selectedId = null; _moveFrom = null; _moveStarted = false; _moveBy = default;
        _laser.Clear();
        if (IsMouseCaptured) ReleaseMouseCapture();
        InvalidateVisual();
    }

    public void ShowRemoteLaser(List<Point> points, Color color, int ageMs)
    {
        _remoteLaser = points;
        _remoteLaserColor = color;
        _remoteLaserTimer.Stop();
        _remoteLaserTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, ageMs));
        _remoteLaserTimer.Start();
        InvalidateVisual();
    }

    // MARK: - Geometry

    /// <summary>The part of the element that shows the video (uniform fit, centred).</summary>
    Rect ContentRect()
    {
        double w = ActualWidth, h = ActualHeight;
        if (_videoW <= 0 || _videoH <= 0 || w <= 0 || h <= 0) return new Rect(0, 0, w, h);
        double scale = Math.Min(w / _videoW, h / _videoH);
        double cw = _videoW * scale, ch = _videoH * scale;
        return new Rect((w - cw) / 2, (h - ch) / 2, cw, ch);
    }

    Point ToNormalized(Point p)
    {
        var r = ContentRect();
        return r.Width <= 0 || r.Height <= 0 ? new Point() :
            new Point(Math.Clamp((p.X - r.X) / r.Width, 0, 1), Math.Clamp((p.Y - r.Y) / r.Height, 0, 1));
    }

    static Point ToView(Point n, Rect r) => new(r.X + n.X * r.Width, r.Y + n.Y * r.Height);

    FormattedText Format(TextObject t, Rect r) => new(
        t.Text.Length == 0 ? " " : t.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface("Microsoft YaHei UI"), Math.Max(1, t.Size * r.Height), new SolidColorBrush(t.Color),
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Whether the view point <paramref name="p"/> touches <paramref name="o"/>.</summary>
    bool Hits(AnnotationObject o, Point p, Rect r)
    {
        double tolerance = HitTolerancePx + o.Width * r.Width / 2;
        switch (o)
        {
            case PenObject pen:
                for (int i = 0; i < pen.Points.Count; i++)
                {
                    var a = ToView(pen.Points[i], r);
                    var b = ToView(pen.Points[Math.Min(i + 1, pen.Points.Count - 1)], r);
                    if (DistanceToSegment(p, a, b) <= tolerance) return true;
                }
                return false;
            case ShapeObject shape when shape.Kind is "line" or "arrow":
                return DistanceToSegment(p, ToView(new Point(shape.X1, shape.Y1), r), ToView(new Point(shape.X2, shape.Y2), r)) <= tolerance;
            case ShapeObject shape:
                var box = new Rect(ToView(new Point(shape.X1, shape.Y1), r), ToView(new Point(shape.X2, shape.Y2), r));
                box.Inflate(tolerance, tolerance);
                return box.Contains(p);
            case TextObject text:
                var ft = Format(text, r);
                var anchor = ToView(new Point(text.X1(), text.Y1()), r);
                return new Rect(anchor, new Size(ft.WidthIncludingTrailingWhitespace, ft.Height)).Contains(p);
            default:
                return false;
        }
    }

    static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        double t = ab.LengthSquared == 0 ? 0 : Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1);
        return (p - (a + t * ab)).Length;
    }

    AnnotationObject? TopmostHit(Point p)
    {
        var r = ContentRect();
        for (int i = _objects.Count - 1; i >= 0; i--)
        {
            if (Hits(_objects[i], p, r)) return _objects[i];
        }
        return null;
    }

    /// <summary>A copy of <paramref name="o"/> moved by a normalized offset.</summary>
    static AnnotationObject Translated(AnnotationObject o, Vector by)
    {
        AnnotationObject copy;
        switch (o)
        {
            case PenObject pen:
                var movedPen = new PenObject();
                movedPen.Points.AddRange(pen.Points.Select(p => p + by));
                copy = movedPen;
                break;
            case ShapeObject s:
                copy = new ShapeObject { X1 = s.X1 + by.X, Y1 = s.Y1 + by.Y, X2 = s.X2 + by.X, Y2 = s.Y2 + by.Y, Kind = s.Kind };
                break;
            case TextObject t:
                copy = new TextObject { X = t.X + by.X, Y = t.Y + by.Y, Text = t.Text, Size = t.Size };
                break;
            default:
                return o;
        }
        copy.Id = o.Id; copy.Color = o.Color; copy.Width = o.Width;
        return copy;
    }

    // MARK: - Input

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (!CanEdit) return;
        var view = e.GetPosition(this);
        var n = ToNormalized(view);
        switch (CurrentTool)
        {
            case AnnotationTool.Pen:
                _pen = new PenObject { Id = IdProvider(), Color = StrokeColor, Width = StrokeWidth };
                _pen.Points.Add(n);
                OnPenStrokeBegan?.Invoke(_pen);
                break;
            case AnnotationTool.Rect or AnnotationTool.Ellipse or AnnotationTool.Line or AnnotationTool.Arrow:
                _shape = new ShapeObject
                {
                    Id = IdProvider(), Color = StrokeColor, Width = StrokeWidth,
                    X1 = n.X, Y1 = n.Y, X2 = n.X, Y2 = n.Y,
                    Kind = CurrentTool.ToString().ToLowerInvariant()
                };
                break;
            case AnnotationTool.Text:
                CommitText();
                _text = new TextObject { Id = IdProvider(), Color = StrokeColor, Width = StrokeWidth, X = n.X, Y = n.Y };
                Focus();
                Keyboard.Focus(this);
                break;
            case AnnotationTool.Eraser:
                EraseAt(view);
                break;
            case AnnotationTool.Select:
                _selectedId = TopmostHit(view)?.Id;
                _moveFrom = _selectedId != null ? n : null;
                _moveBy = default;
                _moveStarted = false;
                break;
            case AnnotationTool.Laser:
                _laser.Clear();
                _laser.Add((n, Environment.TickCount64));
                break;
            default:
                return;
        }
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!CanEdit || e.LeftButton != MouseButtonState.Pressed) return;
        var view = e.GetPosition(this);
        var n = ToNormalized(view);
        if (_pen != null)
        {
            _pen.Points.Add(n);
            OnPenInk?.Invoke(_pen);
        }
        else if (_shape != null)
        {
            _shape.X2 = n.X; _shape.Y2 = n.Y;
        }
        else if (CurrentTool == AnnotationTool.Eraser)
        {
            EraseAt(view);
        }
        else if (_moveFrom is { } from && _selectedId != null)
        {
            if (!_moveStarted && _objects.FirstOrDefault(o => o.Id == _selectedId) is { } moving)
            {
                _moveStarted = true;
                OnMoveStarted?.Invoke(moving);
            }
            _moveBy = n - from;
        }
        else if (CurrentTool == AnnotationTool.Laser && _laser.Count > 0)
        {
            long now = Environment.TickCount64;
            _laser.Add((n, now));
            _laser.RemoveAll(p => now - p.At > LaserFadeMs);
            if (_laser.Count >= 2) OnLaser?.Invoke(_laser.Select(p => p.Point).ToList(), StrokeColor, LaserFadeMs);
        }
        else return;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (_pen is { } pen)
        {
            _pen = null;
            OnPenStrokeEnded?.Invoke();
            if (pen.Points.Count == 1) pen.Points.Add(pen.Points[0]);
            _objects.Add(pen);
            OnStrokeCompleted?.Invoke(pen);
        }
        else if (_shape is { } shape)
        {
            _shape = null;
            if (shape.X1 != shape.X2 || shape.Y1 != shape.Y2)
            {
                _objects.Add(shape);
                OnShapeCompleted?.Invoke(shape);
            }
        }
        else if (_moveFrom != null && _selectedId != null)
        {
            _moveFrom = null;
            var moving = _objects.FirstOrDefault(o => o.Id == _selectedId);
            if (_moveStarted && moving != null && _moveBy != default)
            {
                var moved = Translated(moving, _moveBy);
                _objects[_objects.IndexOf(moving)] = moved;
                OnSelectMove?.Invoke(moved);
            }
            _moveBy = default;
            _moveStarted = false;
        }
        else if (CurrentTool == AnnotationTool.Laser)
        {
            _laser.Clear();
        }
        InvalidateVisual();
    }

    void EraseAt(Point view)
    {
        var hit = TopmostHit(view);
        if (hit == null) return;
        _objects.Remove(hit);
        if (hit.Id == _selectedId) _selectedId = null;
        OnErase?.Invoke(hit.Id);
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        base.OnTextInput(e);
        if (_text == null || string.IsNullOrEmpty(e.Text)) return;
        foreach (char c in e.Text)
        {
            if (c == '\b') { if (_text.Text.Length > 0) _text.Text = _text.Text[..^1]; }
            else if (!char.IsControl(c)) _text.Text += c;
        }
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_text == null) return;
        if (e.Key == Key.Enter) { CommitText(); e.Handled = true; }
        else if (e.Key == Key.Escape) { DismissTextField(); e.Handled = true; }
    }

    void CommitText()
    {
        var text = _text;
        _text = null;
        if (text == null || string.IsNullOrWhiteSpace(text.Text)) return;
        _objects.Add(text);
        OnTextCompleted?.Invoke(text);
        InvalidateVisual();
    }

    // MARK: - Rendering

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent background lets the whole element receive the mouse.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var r = ContentRect();
        foreach (var o in _objects)
        {
            bool moving = o.Id == _selectedId && _moveStarted;
            var shown = moving ? Translated(o, _moveBy) : o;
            Draw(dc, shown, r);
            if (o.Id == _selectedId) DrawSelection(dc, shown, r);
        }
        if (_pen != null) Draw(dc, _pen, r);
        if (_shape != null) Draw(dc, _shape, r);
        if (_text != null)
        {
            Draw(dc, _text, r);
            var ft = Format(_text, r);
            var anchor = ToView(new Point(_text.X, _text.Y), r);
            double caretX = anchor.X + (_text.Text.Length == 0 ? 0 : ft.WidthIncludingTrailingWhitespace);
            dc.DrawLine(new Pen(new SolidColorBrush(_text.Color), 1), new Point(caretX, anchor.Y), new Point(caretX, anchor.Y + ft.Height));
        }
        DrawLaser(dc, _laser.Select(p => p.Point).ToList(), StrokeColor, r);
        DrawLaser(dc, _remoteLaser, _remoteLaserColor, r);
    }

    void Draw(DrawingContext dc, AnnotationObject o, Rect r)
    {
        var pen = new Pen(new SolidColorBrush(o.Color), Math.Max(1, o.Width * r.Width))
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        switch (o)
        {
            case PenObject stroke when stroke.Points.Count > 0:
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(ToView(stroke.Points[0], r), false, false);
                    ctx.PolyLineTo(stroke.Points.Skip(1).Select(p => ToView(p, r)).ToList(), true, true);
                }
                dc.DrawGeometry(null, pen, geometry);
                break;
            case ShapeObject shape:
                var a = ToView(new Point(shape.X1, shape.Y1), r);
                var b = ToView(new Point(shape.X2, shape.Y2), r);
                switch (shape.Kind)
                {
                    case "ellipse":
                        var box = new Rect(a, b);
                        dc.DrawEllipse(null, pen, new Point(box.X + box.Width / 2, box.Y + box.Height / 2), box.Width / 2, box.Height / 2);
                        break;
                    case "line":
                        dc.DrawLine(pen, a, b);
                        break;
                    case "arrow":
                        dc.DrawLine(pen, a, b);
                        var back = a - b;
                        if (back.Length > 0)
                        {
                            back.Normalize();
                            double head = Math.Max(10, pen.Thickness * 4);
                            var left = new Matrix(); left.Rotate(28);
                            var right = new Matrix(); right.Rotate(-28);
                            dc.DrawLine(pen, b, b + left.Transform(back) * head);
                            dc.DrawLine(pen, b, b + right.Transform(back) * head);
                        }
                        break;
                    default:
                        dc.DrawRectangle(null, pen, new Rect(a, b));
                        break;
                }
                break;
            case TextObject text:
                dc.DrawText(Format(text, r), ToView(new Point(text.X, text.Y), r));
                break;
        }
    }

    void DrawSelection(DrawingContext dc, AnnotationObject o, Rect r)
    {
        Rect bounds = o switch
        {
            PenObject pen when pen.Points.Count > 0 => new Rect(
                ToView(new Point(pen.Points.Min(p => p.X), pen.Points.Min(p => p.Y)), r),
                ToView(new Point(pen.Points.Max(p => p.X), pen.Points.Max(p => p.Y)), r)),
            ShapeObject s => new Rect(ToView(new Point(s.X1, s.Y1), r), ToView(new Point(s.X2, s.Y2), r)),
            TextObject t => new Rect(ToView(new Point(t.X, t.Y), r), new Size(Format(t, r).WidthIncludingTrailingWhitespace, Format(t, r).Height)),
            _ => Rect.Empty
        };
        if (bounds.IsEmpty) return;
        bounds.Inflate(HitTolerancePx, HitTolerancePx);
        dc.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 1) { DashStyle = DashStyles.Dash }, bounds);
    }

    void DrawLaser(DrawingContext dc, List<Point> points, Color color, Rect r)
    {
        if (points.Count < 2) return;
        var pen = new Pen(new SolidColorBrush(color), 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        for (int i = 1; i < points.Count; i++) dc.DrawLine(pen, ToView(points[i - 1], r), ToView(points[i], r));
        dc.DrawEllipse(new SolidColorBrush(color), null, ToView(points[^1], r), 5, 5);
    }
}
