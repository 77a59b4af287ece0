/*
 * Immutable video size and frame rate, defaulting to 960x720 at 15 fps.
 */
namespace NordeLix
{
    public sealed record VideoProfile(
        int Width = 960,
        int Height = 720,
        int FrameRate = 15
    );
}
