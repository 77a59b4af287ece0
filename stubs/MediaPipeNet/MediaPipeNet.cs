// Stand-in for the MediaPipeNet vision tasks library (not served by any registry): only the
// members the application calls. It carries no model and no inference engine. Creating a segmenter
// checks that the model directory exists; its mask comes from one plain colour rule instead of a
// model: a pixel is "person" (confidence 1) when its colour is skin-toned, that is R > 95, G > 40,
// B > 20, R > B, R - G > 15 and max(R, G, B) - min(R, G, B) > 15; every other pixel is
// background (confidence 0).
using Microsoft.Extensions.Logging;

namespace MediaPipeNet.Inference
{
    public enum ExecutionProvider { Auto, Cpu, DirectMl }

    public sealed record InferenceOptions
    {
        public static InferenceOptions Default { get; } = new();
        public ExecutionProvider Provider { get; init; } = ExecutionProvider.Auto;
    }

    public static class ExecutionProviderSelector
    {
        /// <summary>No native runtime is loaded by the stand-in, so none is available.</summary>
        public static IReadOnlyList<ExecutionProvider> GetAvailableProviders() => Array.Empty<ExecutionProvider>();

        /// <summary>The order a loader would try: the request, then (for Auto) DirectML if preferred, then CPU.</summary>
        public static IReadOnlyList<ExecutionProvider> GetCandidates(ExecutionProvider requested, bool preferDirectMl)
        {
            var list = new List<ExecutionProvider>();
            if (requested == ExecutionProvider.Auto) { if (preferDirectMl) list.Add(ExecutionProvider.DirectMl); }
            else list.Add(requested);
            if (!list.Contains(ExecutionProvider.Cpu)) list.Add(ExecutionProvider.Cpu);
            return list;
        }

        public static string? GetRuntimeVersion() => null;
    }
}

namespace MediaPipeNet.Imaging
{
    public enum PixelFormat { Bgra, Rgba, Rgb }

    public sealed class MPImage : IDisposable
    {
        private MPImage(byte[] data, int width, int height, PixelFormat format, int stride)
        {
            Data = data;
            Width = width;
            Height = height;
            Format = format;
            Stride = stride;
        }

        public byte[] Data { get; }
        public int Width { get; }
        public int Height { get; }
        public PixelFormat Format { get; }
        public int Stride { get; }

        public static MPImage FromPixelData(byte[] data, int width, int height, PixelFormat format, int stride)
        {
            if (width <= 0 || height <= 0 || stride < width || data.Length < stride * height)
                throw new ArgumentException("pixel data does not match the given size");
            return new MPImage(data, width, height, format, stride);
        }

        public void Dispose() { }
    }
}

namespace MediaPipeNet.Tasks
{
    public sealed class BaseOptions
    {
        public string ModelDirectory { get; set; } = "";
        public Inference.InferenceOptions Inference { get; set; } = MediaPipeNet.Inference.InferenceOptions.Default;
        public ILoggerFactory? LoggerFactory { get; set; }
    }
}

namespace MediaPipeNet.Tasks.Vision
{
    using MediaPipeNet.Imaging;

    public enum SegmenterModel { SelfieSegmenter, SelfieMulticlass }

    public sealed class ImageSegmenterOptions
    {
        public SegmenterModel Model { get; set; }
        public bool OutputConfidenceMasks { get; set; }
        public float TemporalSmoothing { get; set; }
        public BaseOptions BaseOptions { get; set; } = new();
    }

    public sealed class FloatMask
    {
        public float[] Data { get; init; } = Array.Empty<float>();
    }

    public sealed class ImageSegmenterResult
    {
        public FloatMask? ConfidenceMask { get; init; }
    }

    public sealed class ImageSegmenter : IDisposable
    {
        private bool _disposed;

        private ImageSegmenter() { }

        public static ImageSegmenter Create(ImageSegmenterOptions options)
        {
            var dir = options.BaseOptions.ModelDirectory;
            if (!Directory.Exists(dir))
                throw new DirectoryNotFoundException("model directory not found: " + dir);
            options.BaseOptions.LoggerFactory?.CreateLogger("MediaPipeNet").LogWarning("no model loaded: masks follow the skin-tone colour rule");
            return new ImageSegmenter();
        }

        /// <summary>One confidence per pixel, row by row, by the colour rule at the top of this file.</summary>
        public ImageSegmenterResult Segment(MPImage image, object? imageProcessingOptions)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            int bytesPerPixel = image.Format == PixelFormat.Rgb ? 3 : 4;
            var mask = new float[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int o = y * image.Stride + x * bytesPerPixel;
                    int r = image.Data[image.Format == PixelFormat.Bgra ? o + 2 : o], g = image.Data[o + 1];
                    int b = image.Data[image.Format == PixelFormat.Bgra ? o : o + 2];
                    bool skin = r > 95 && g > 40 && b > 20 && r > b && r - g > 15
                        && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 15;
                    mask[y * image.Width + x] = skin ? 1f : 0f;
                }
            return new ImageSegmenterResult { ConfidenceMask = new FloatMask { Data = mask } };
        }

        public void Dispose() => _disposed = true;
    }
}

// Imported by some application files; no member of them is used.
namespace MediaPipeNet.Core { internal static class NamespaceAnchor { } }
namespace MediaPipeNet.Foundation { internal static class NamespaceAnchor { } }
namespace MediaPipeNet.Tasks.Vision.Core { internal static class NamespaceAnchor { } }
namespace MediaPipeNet.Tasks.Vision.FaceDetector { internal static class NamespaceAnchor { } }
namespace MediaPipeNet.Tasks.Vision.HandLandmarker { internal static class NamespaceAnchor { } }
namespace MediaPipeNet.Tasks.Vision.PoseLandmarker { internal static class NamespaceAnchor { } }
