/*
 * Decodes the application icon from a packed resource the first time it is asked for, keeps the
 * result for the whole process, and lets windows take it on.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrivoDor;

internal static class AppIcon
{
    // pack URI 解码 ICO(应用资源),取像素面积最大的那帧
    private static ImageSource? _cached;
    /// <summary>
    /// Set before decoding, so a failed or empty decode is never retried and every later read
    /// returns the cached null.
    /// </summary>
    private static bool _loaded;

    public static ImageSource? Source
    {
        get
        {
            if (_loaded) return _cached;
            _loaded = true;
            try
            {
                var decoder = new IconBitmapDecoder(
                    new Uri("pack://application:,,,/BrivoDor.ico", UriKind.Absolute),
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad);
                _cached = decoder.Frames.Count > 0 ? PickLargestFrame(decoder) : null;
            }
            catch { _cached = null; }
            return _cached;
        }
    }

    private static BitmapFrame PickLargestFrame(IconBitmapDecoder decoder)
    {
        var best = decoder.Frames[0];
        foreach (var frame in decoder.Frames)
        {
            // Multiplying as long keeps the area comparison from overflowing int. On a tie the
            // earlier frame wins.
            if ((long)frame.PixelWidth * frame.PixelHeight > (long)best.PixelWidth * best.PixelHeight)
                best = frame;
        }
        return best;
    }

    public static void Apply(Window w)
    {
        // When no icon could be loaded, the window keeps whatever icon it already had.
        if (Source is { } s) w.Icon = s;
    }
}
