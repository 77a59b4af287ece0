/*
 * Settings for one room join: room and user id are fixed once built, while token, role and stream
 * preferences stay changeable afterward.
 */
namespace NordeLix
{
    public sealed class JoinOptions
    {
        public string RoomId { get; init; }
        public uint Uid { get; init; }
        public string RoomToken { get; set; }
        /// <summary>
        /// Defaults to Participant, so joining as host must set it explicitly.
        /// </summary>
        public Role Role { get; set; } = Role.Participant;
        /// <summary>
        /// Defaults to 632x480 at 15 fps, smaller than the record's own 960x720 default.
        /// </summary>
        public VideoProfile
            InteractiveStreamProfile { get; set; } = new(
                Width: 632, Height: 480, FrameRate: 15
            );
        public bool PreferRemoteLow { get; set; } = true;

        public JoinOptions(string roomId, uint uid)
        {
            RoomId = roomId;
            Uid = uid;
        }
    }
}
