/*
 * Creates a meeting through the API with the stored account token, and shows the login dialog
 * first when no non-blank token is stored. If the create call fails with either of two specific
 * API codes, the stored account is cleared, the login dialog is shown again, and the call is
 * retried once with the new token. Any failure of the retry propagates to the caller. The method
 * returns null whenever the login dialog ends without a non-blank stored token.
 */
using System.Windows;

namespace BrivoDor.Meeting;

/// <summary>
/// The single meeting-creation flow shared by every "create a meeting"
/// entry point: instant meeting, schedule-now, and the schedule dialog.
///
/// It ensures a login exists (prompting when missing - the dialog has by
/// design no guest entry) and, when the backend rejects the stored token,
/// clears the account and re-prompts once, so all entry points re-login
/// identically instead of one ignoring the code and failing silently.
/// </summary>
internal static class MeetingCreateFlow
{
    /// <summary>null when the user backs out of logging in.</summary>
    public static async Task<MeetingApi.CreatedMeeting?> CreateAsync(
        Window owner,
        string title,
        bool instant,
        long? startAt = null,
        int durationMinutes = 60,
        CancellationToken cancellationToken = default)
    {
        var token = MeetingAccountStore.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
            if (!EnsureLogin(owner)) return null;
            token = MeetingAccountStore.Token;
        }

        try
        {
            return await MeetingApi.CreateMeetingAsync(token, title, instant,
                startAt, durationMinutes, cancellationToken).ConfigureAwait(true);
        }
        catch (MeetingApiException ex) when (ex.Code is 50005 or 50033)
        {
            // Stale or purged account: drop it and let the user sign in again,
            // rather than erroring with "未登录".
            MeetingAccountStore.Clear();
            // The retry is not wrapped in this catch, so one call triggers at most one re-login
            // even if the same code comes back.
            if (!EnsureLogin(owner)) return null;
            return await MeetingApi.CreateMeetingAsync(MeetingAccountStore.Token,
                title, instant, startAt, durationMinutes, cancellationToken).ConfigureAwait(true);
        }
    }

    private static bool EnsureLogin(Window owner)
    {
        var login = new MeetingLoginWindow("", required: false)
        { Owner = owner };
        // Success needs both a true dialog result and a non-blank stored token, so a dialog that
        // closes with true but saves no token still counts as backing out.
        return login.ShowDialog() == true && !string.IsNullOrWhiteSpace(MeetingAccountStore.Token);
    }
}
