/*
 * One member as the member wall shows it: identity, name, role flags, mic and hand state, speaking
 * and video, and when they last spoke (for ordering). A null MicMuted means the mic state is unknown.
 */
namespace BrivoDor.UI;

public sealed class MemberWallItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsLocal { get; init; }
    public bool IsHost { get; init; }
    public bool IsAdmin { get; init; }
    public bool? MicMuted { get; init; }
    public bool Hand { get; init; }
    public bool Speaking { get; init; }
    public bool HasVideo { get; init; }
    public long LastSpokeAtMs { get; init; }
}
