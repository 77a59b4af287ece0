/*
 * Immutable chat message; sender name and role are optional and default to null.
 */
namespace NordeLix
{
    public sealed record Message(
        string Text,
        uint FromUid,
        double Timestamp,
        string SenderName = null,
        Role? SenderRole = null
    );
}
