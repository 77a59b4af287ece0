/*
 * Mutable client settings holding a video profile and an auth server URL.
 */
namespace NordeLix
{
    public sealed class Config
    {
        public VideoProfile VideoProfile { get; set; } = new(
            Width: 960, Height: 720, FrameRate: 15
        );
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public string AuthServerUrl { get; set; }
    }
}
