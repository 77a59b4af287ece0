/*
 * Detects a camera that delivers black pictures: the mean luma of a sparse grid of BGRA pixels,
 * and the threshold under which a frame counts as black.
 */
namespace BrivoDor.Meeting;

public static class CameraFrameHealth
{
    public const double BlackLuma = 16;
    private const int Grid = 16;

    /// <summary>Mean BT.601 luma (0–255) over a 16×16 grid; -1 when the buffer cannot hold the frame.</summary>
    public static double SampleLuma(byte[] bgra, int width, int height, int stride)
    {
        if (width <= 0 || height <= 0 || stride < width * 4 || bgra.Length < (height - 1) * stride + width * 4) return -1;
        double sum = 0;
        int n = 0;
        for (int gy = 0; gy < Grid; gy++)
        for (int gx = 0; gx < Grid; gx++)
        {
            int x = (int)((gx + 0.5) * width / Grid), y = (int)((gy + 0.5) * height / Grid);
            int i = y * stride + x * 4;
            sum += 0.114 * bgra[i] + 0.587 * bgra[i + 1] + 0.299 * bgra[i + 2];
            n++;
        }
        return sum / n;
    }

    public static bool IsBlack(double meanLuma) => meanLuma >= 0 && meanLuma < BlackLuma;
}
