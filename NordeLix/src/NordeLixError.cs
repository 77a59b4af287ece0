/*
 * Immutable error with a numeric code, reason text and a source that defaults to None.
 */
namespace NordeLix
{
    public sealed record NordeLixError(
        int Code,
        string Reason,
        NordeLixErrorSource Source = NordeLixErrorSource.None
    );
}
