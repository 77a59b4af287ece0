/*
 * Builds small white, square replay controls: a named icon element for play, or a pair of vertical
 * bars inside a grid for pause.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;

namespace BrivoDor;

/// <summary>
/// Small graphical stage glyphs. Replay uses player symbols rather than words.
/// </summary>
internal static class ReplayGlyphs
{
    public static BrivoDor.UI.InClassIcon StageIcon(string icon, double size = 16)
        => new BrivoDor.UI.InClassIcon { Icon = icon, Width = size, Height = size, Foreground = Brushes.White };

    public static FrameworkElement PlayPause(bool playing, double size = 16)
    {
        if (!playing)
            return StageIcon("play", size);
        var grid = new Grid { Width = size, Height = size };
        // Each bar takes 24% of the size but never less than 2 units, so size 16 gives 3.84 and
        // size 6 gives 1.44, which is raised to 2.
        double barWidth = Math.Max(2, size * 0.24);
        for (int index = 0; index < 2; index++)
        {
            // Index 0 sits at the left edge and index 1 at the right, leaving size minus two bar
            // widths between them (8.32 at size 16); each bar is 80% of the height and vertically
            // centred.
            grid.Children.Add(new Border
            {
                Width = barWidth,
                Height = size * 0.8,
                CornerRadius = new CornerRadius(1),
                Background = Brushes.White,
                HorizontalAlignment = index == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        return grid;
    }
}
