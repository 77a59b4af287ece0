/*
 * The three small colour dots in the classroom's bottom-right corner.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrivoDor.UI;

public sealed class RoomColorDots : StackPanel
{
    public RoomColorDots()
    {
        Orientation = Orientation.Horizontal;
        IsHitTestVisible = false;
        foreach (var color in new[] { Color.FromRgb(0xFF, 0x5F, 0x57), Color.FromRgb(0xFE, 0xBC, 0x2E), Color.FromRgb(0x28, 0xC8, 0x40) })
            Children.Add(new Ellipse { Width = 6, Height = 6, Margin = new System.Windows.Thickness(2, 0, 2, 0), Fill = new SolidColorBrush(color) });
    }
}
