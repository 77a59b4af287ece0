/*
 * Room event records deriving from one abstract base: own join, another user joining, and a user
 * leaving with a reason.
 */
namespace NordeLix
{
    public abstract record NordeLixEvent();

    public sealed record JoinedEvent(
        string RoomId,
        uint Uid,
        Role Role
    ) : NordeLixEvent;

    public sealed record UserJoinedEvent(
        User User
    ) : NordeLixEvent;

    public sealed record UserLeftEvent(
        uint Uid,
        UserLeftReason Reason
    ) : NordeLixEvent;
}
