/*
 * Immutable participant value holding id, display name, role and a Seeded flag that defaults to
 * false.
 */
namespace NordeLix
{
    public sealed record User(
        uint Uid,
        string Name,
        Role Role,
        bool Seeded = false
    );
}
