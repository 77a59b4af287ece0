/*
 * Shows the meeting number and a summary of a just-booked meeting, and copies an invitation to the
 * clipboard on request. The copy handler asks the server for share text and falls back first to
 * the share URL and then to a locally built web link. Two flags are shared with the async code:
 * `_copying` blocks overlapping copies, and `_closed` stops any work after an await from touching
 * a window that has already closed.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BrivoDor.Meeting;

public partial class MeetingBookSuccessWindow : Window
{
    private readonly MeetingApi.CreatedMeeting _meeting;
    /// <summary>
    /// Set for the whole copy attempt. It stops a second click from starting a parallel request,
    /// and it tells the reset timer not to overwrite the button while a new copy is running.
    /// </summary>
    private bool _copying;
    /// <summary>
    /// Set only by the Closed handler. Code that resumes after an await or a timer tick checks it
    /// before touching any control.
    /// </summary>
    private bool _closed;

    public MeetingBookSuccessWindow(MeetingApi.CreatedMeeting meeting)
    {
        InitializeComponent();
        AppIcon.Apply(this);
        _meeting = meeting;
        MeetingNoText.Text = meeting.DisplayNo;
        DetailText.Text = FormatDetail(meeting);
        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// With no valid start time (zero or less), only the topic and duration are shown. Otherwise
    /// the Unix seconds are turned into local time. For example, a 60-minute meeting titled A gives
    /// "「A」 · 11月01日 21:00 · 1 小时", and an empty title becomes "会议".
    /// </summary>
    private static string FormatDetail(MeetingApi.CreatedMeeting meeting)
    {
        var topic = string.IsNullOrWhiteSpace(meeting.Title) ? "会议" : meeting.Title;
        var duration = MeetingBookWindow.DurationLabel(meeting.DurationMinutes);
        if (meeting.ScheduledStart <= 0)
        {
            return $"「{topic}」 · {duration}";
        }

        var start = DateTimeOffset.FromUnixTimeSeconds(meeting.ScheduledStart).ToLocalTime();
        return $"「{topic}」 · {start:MM月dd日 HH:mm} · {duration}";
    }

    private async void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (_copying || _closed)
        {
            return;
        }

        _copying = true;
        CopyButton.IsEnabled = false;
        CopyButton.Content = "复制中…";
        CopyHintText.Text = "";

        try
        {
            var copied = "";
            try
            {
                // ConfigureAwait(true) makes the code resume on the UI thread, which the control
                // updates below need. Any failure, such as a network or server error, is only
                // logged so that the fallbacks can still run.
                var share = await MeetingApi.GetShareAsync(_meeting.MeetingNo).ConfigureAwait(true);
                // Share text is preferred, and the share URL is used when the text is blank.
                copied = !string.IsNullOrWhiteSpace(share.Text) ? share.Text : share.Url;
            }
            catch (Exception ex)
            {
                NordeLix.NordeLixLog.D("meeting share failed: " + ex.Message);
            }

            if (string.IsNullOrWhiteSpace(copied))
            {
                // This last fallback runs when the request failed or returned nothing usable, so
                // something is always offered for copying.
                copied = MeetingApi.WebUrl(_meeting.MeetingNo);
            }

            // The window may have closed while the request was pending, so the work stops here.
            if (_closed)
            {
                return;
            }

            if (TrySetClipboard(copied))
            {
                CopyButton.Content = "已复制";
                CopyHintText.Foreground = new SolidColorBrush(Color.FromRgb(10, 123, 112));
                CopyHintText.Text = "邀请内容已复制到剪贴板";
                // Sets the button label back to "复制邀请" after a short delay. The green hint text
                // stays where it is.
                StartResetTimer();
            }
            else
            {
                CopyButton.Content = "复制邀请";
                CopyHintText.Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43));
                CopyHintText.Text = "复制失败，请稍后重试";
            }
        }
        finally
        {
            _copying = false;
            // Re-enables the button on every path, including the early return above, unless the
            // window is gone.
            if (!_closed)
            {
                CopyButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// A one-shot timer: it stops itself on the first tick, 1.8 s later. It skips the reset if the
    /// window closed or a new copy is already running.
    /// </summary>
    private void StartResetTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.8)
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!_closed && !_copying)
            {
                CopyButton.Content = "复制邀请";
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Clipboard.SetText can throw while another process holds the clipboard open. The code tries
    /// up to 8 times with 50 ms sleeps, so it blocks the UI thread for up to about 400 ms before
    /// giving up and returning false.
    /// </summary>
    private static bool TrySetClipboard(string text)
    {
        for (var i = 0; i < 8; i++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                System.Threading.Thread.Sleep(50);
            }
        }

        return false;
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
