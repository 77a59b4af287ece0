/*
 * Draws four rounded L-shaped marks in a fixed red at the corners of whatever space it is given,
 * inset from the edges. It ignores hit testing and clips to its bounds, so it can lie over other
 * content without taking clicks.
 */
using System.Windows;
using System.Windows.Media;

namespace BrivoDor;

public sealed class CornerBrackets : FrameworkElement
{
    private static readonly Color BracketColor = Color.FromRgb(0xFA, 0x40, 0x36);
    private const double BracketInset = 8;
    private const double BracketLength = 26;
    private const double LineWidth = 4;

    public CornerBrackets()
    {
        ClipToBounds = true;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var brush = new SolidColorBrush(BracketColor);
        var pen = new Pen(brush, LineWidth)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };

        // The inner rectangle never goes negative: a 10×10 element clamps both sides to 0, which
        // leaves only round-capped dots.
        var rect = new Rect(
            BracketInset,
            BracketInset,
            Math.Max(0, ActualWidth - BracketInset * 2),
            Math.Max(0, ActualHeight - BracketInset * 2));
        // Arms shrink to half the shorter inner side so opposite brackets never cross. At 40×100
        // the inner rect is 24×84 and len = min(26, 12) = 12.
        var len = Math.Min(BracketLength, Math.Min(rect.Width, rect.Height) / 2);

        // Each corner is two lines meeting at the corner point. The round caps make the meeting
        // look continuous.
        dc.DrawLine(pen, new Point(rect.Left, rect.Top + len), new Point(rect.Left, rect.Top));
        dc.DrawLine(pen, new Point(rect.Left, rect.Top), new Point(rect.Left + len, rect.Top));

        dc.DrawLine(pen, new Point(rect.Right - len, rect.Top), new Point(rect.Right, rect.Top));
        dc.DrawLine(pen, new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Top + len));

        dc.DrawLine(pen, new Point(rect.Left, rect.Bottom - len), new Point(rect.Left, rect.Bottom));
        dc.DrawLine(pen, new Point(rect.Left, rect.Bottom), new Point(rect.Left + len, rect.Bottom));

        dc.DrawLine(pen, new Point(rect.Right - len, rect.Bottom), new Point(rect.Right, rect.Bottom));
        dc.DrawLine(pen, new Point(rect.Right, rect.Bottom), new Point(rect.Right, rect.Bottom - len));
    }
}
