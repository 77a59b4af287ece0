/*
 * Loads the support contact QR code from the meeting API when the window is shown, then replaces
 * the loading text with either the image or a failure message. Loading starts from the Loaded
 * event as a fire-and-forget task. The Closed handler sets _closed and cancels the shared token
 * source, and a _closed check follows each await, so a late result never touches a closed window.
 * ShowContactDialog reuses the same window with a different title and heading and with the
 * permission hint collapsed.
 */
using System.Windows;
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// Shows the support contact QR code fetched from the meeting API. The same
/// window serves the settings entry and the login windows' 客服 entry; they
/// differ only in wording.
/// </summary>
public partial class MeetingContactWindow
{
    /// <summary>
    /// One token source covers both API calls of the load, so cancelling it on close can stop
    /// whichever call is still running.
    /// </summary>
    private readonly CancellationTokenSource _loadCts = new();
    private bool _closed;

    public MeetingContactWindow()
    {
        InitializeComponent();
        AppIcon.Apply(this);
        // The catch in LoadContactAsync checks _closed first, so a cancellation caused by closing
        // is neither logged nor shown as a failure.
        Closed += (_, _) => { _closed = true; _loadCts.Cancel(); };
        // The task is discarded because LoadContactAsync catches every exception itself.
        Loaded += (_, _) => _ = LoadContactAsync();
    }

    public MeetingContactWindow(Window owner) : this()
    {
        if (owner != null) Owner = owner;
    }

    public static void ShowDialog(Window owner) => new MeetingContactWindow(owner).ShowDialog();

    /// <summary>
    /// The login window's 客服 entry: same code, without the permission hint.
    /// </summary>
    public static void ShowContactDialog(Window owner)
    {
        var win = new MeetingContactWindow(owner) { Title = "客服", HeadingText = { Text = "客服" } };
        win.PermissionHintText.Visibility = Visibility.Collapsed;
        win.ShowDialog();
    }

    private async Task LoadContactAsync()
    {
        try
        {
            var contact = await MeetingApi.GetContactAsync(_loadCts.Token).ConfigureAwait(true);
            if (_closed) return;

            var image = await MeetingApi.LoadContactImageAsync(contact, _loadCts.Token).ConfigureAwait(true);
            if (_closed) return;

            // A null image without an exception ends the same way as a thrown error.
            if (image == null)
            {
                ShowLoadFailure();
                return;
            }
            QrImage.Source = image;
            QrImage.Visibility = Visibility.Visible;
            LoadingText.Visibility = Visibility.Collapsed;
            FailureText.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            if (_closed) return;
            NordeLixLog.D("meeting contact load failed: " + ex.Message);
            ShowLoadFailure();
        }
    }

    private void ShowLoadFailure()
    {
        QrImage.Source = null;
        QrImage.Visibility = Visibility.Collapsed;
        LoadingText.Visibility = Visibility.Collapsed;
        FailureText.Visibility = Visibility.Visible;
    }

    private void OnDismissClick(object sender, RoutedEventArgs e) => Close();
}
