/*
 * Holds the lower and upper frame-rate bounds for screen sharing.
 */
namespace NordeLix;

public static class ScreenShareDefaults
{
    public const int MinFrameRate = 5;
    public const int MaxFrameRate = 25;
}
