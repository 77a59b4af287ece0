/*
 * Where the share control bar goes, in physical pixels: centred under the shared stage, a gap above
 * its bottom edge, then pulled inside the work area (or, without one, the monitor) so the taskbar
 * never covers it.
 */
namespace BrivoDor.Overlay;

public static class ShareStageMath
{
    public static (int X, int Y) BottomCenter(StageRect stage, double barWidthDip, double barHeightDip,
        double scaleX, double scaleY, StageRect? monitor, StageRect? work, int gap)
    {
        int w = (int)Math.Ceiling(barWidthDip * scaleX), h = (int)Math.Ceiling(barHeightDip * scaleY);
        int x = stage.X + (stage.Width - w) / 2;
        int y = stage.Y + stage.Height - h - gap;
        if ((work ?? monitor) is { } area)
        {
            x = Math.Clamp(x, area.X, Math.Max(area.X, area.X + area.Width - w));
            y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Y + area.Height - h - gap));
        }
        return (x, y);
    }
}
