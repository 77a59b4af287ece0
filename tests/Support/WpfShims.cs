// Test-only stand-ins for the few WPF types that the linked crash and QR files name, since WPF does
// not load on Linux: no WPF Application runs here (Current is null), the clipboard holds no image,
// and bitmaps are plain Bgra32 buffers that BitmapDecoder fills from an image file through ImageSharp.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace System.Windows
{
    public sealed class DispatcherUnhandledExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; init; } = new();
        public bool Handled { get; set; }
    }

    public sealed class Application
    {
        public static Application? Current => null;
        public event EventHandler<DispatcherUnhandledExceptionEventArgs>? DispatcherUnhandledException;
    }

    public static class Clipboard
    {
        public static bool ContainsImage() => false;
        public static Media.Imaging.BitmapSource? GetImage() => null;
    }
}

namespace System.Windows.Media
{
    public sealed record PixelFormat(string Name);

    public static class PixelFormats
    {
        public static PixelFormat Bgra32 { get; } = new("Bgra32");
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions { PreservePixelFormat }
    public enum BitmapCacheOption { OnLoad }

    public class BitmapSource
    {
        private readonly byte[] _bgra;

        protected BitmapSource(int width, int height, byte[] bgra) => (PixelWidth, PixelHeight, _bgra) = (width, height, bgra);

        public int PixelWidth { get; }
        public int PixelHeight { get; }

        public static BitmapSource Create(int width, int height, byte[] bgra) => new(width, height, bgra);

        public void CopyPixels(byte[] pixels, int stride, int offset) =>
            Buffer.BlockCopy(_bgra, 0, pixels, offset, Math.Min(_bgra.Length, stride * PixelHeight));
    }

    public sealed class FormatConvertedBitmap : BitmapSource
    {
        public FormatConvertedBitmap(BitmapSource source, PixelFormat format, object? palette, double alpha)
            : base(source.PixelWidth, source.PixelHeight, CopyOf(source)) { }

        private static byte[] CopyOf(BitmapSource s)
        {
            var buf = new byte[s.PixelWidth * 4 * s.PixelHeight];
            s.CopyPixels(buf, s.PixelWidth * 4, 0);
            return buf;
        }
    }

    public sealed class BitmapDecoder
    {
        public List<BitmapSource> Frames { get; } = new();

        public static BitmapDecoder Create(Stream stream, BitmapCreateOptions options, BitmapCacheOption cache)
        {
            using var image = Image.Load<Bgra32>(stream);
            var bgra = new byte[image.Width * image.Height * 4];
            image.CopyPixelDataTo(bgra);
            var decoder = new BitmapDecoder();
            decoder.Frames.Add(BitmapSource.Create(image.Width, image.Height, bgra));
            return decoder;
        }
    }
}
