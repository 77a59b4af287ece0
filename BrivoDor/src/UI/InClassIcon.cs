/*
 * A named glyph from the system icon font, drawn in the element's Foreground and scaled to its
 * size. Unknown names draw nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoDor.UI;

public class InClassIcon : TextBlock
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(string), typeof(InClassIcon), new PropertyMetadata("", (d, _) => ((InClassIcon)d).Refresh()));

    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        ["cam"] = "\uE714", ["cam-off"] = "\uF384", ["mic"] = "\uE720", ["mic-off"] = "\uF781",
        ["chevron-left"] = "\uE76B", ["chevron-right"] = "\uE76C", ["class"] = "\uE7BE", ["meeting"] = "\uE716",
        ["grip"] = "\uE784", ["play"] = "\uE768", ["fullscreen"] = "\uE740", ["account"] = "\uE77B",
        ["people"] = "\uE716",
    };

    public InClassIcon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        TextAlignment = TextAlignment.Center;
        SizeChanged += (_, _) => Refresh();
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private void Refresh()
    {
        Text = Glyphs.TryGetValue(Icon ?? "", out var glyph) ? glyph : "";
        var side = Math.Min(double.IsNaN(Width) ? 16 : Width, double.IsNaN(Height) ? 16 : Height);
        FontSize = Math.Max(1, side * 0.9);
    }
}
