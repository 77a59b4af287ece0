/*
 * Gathers a topic, a local start date and time, and a duration, then checks them in order: topic
 * not empty, date and time parse, start not in the past, start within 30 days. Each failure shows
 * a red hint and focuses the field at fault. Once the input passes, the local start is turned into
 * Unix seconds and sent through MeetingCreateFlow.CreateAsync. A successful booking opens the
 * success dialog modally and then closes this window with DialogResult true. The `_busy` and
 * `_closed` flags stop repeat submissions and stop work on a closed window after an await.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BrivoDor.Meeting;

public partial class MeetingBookWindow : Window
{
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyy-M-d", "yyyy/MM/dd", "yyyy/M/d"];
    private static readonly string[] TimeFormats = ["HH:mm", "H:mm"];
    /// <summary>
    /// These labels match DurationMinutes by index, so the two arrays must keep the same length and
    /// order.
    /// </summary>
    private static readonly string[] DurationLabels = ["15 分钟", "30 分钟", "45 分钟", "1 小时", "90 分钟", "2 小时", "3 小时"];
    private static readonly int[] DurationMinutes = [15, 30, 45, 60, 90, 120, 180];

    private bool _busy;
    private bool _closed;

    public MeetingBookWindow()
    {
        InitializeComponent();
        AppIcon.Apply(this);
        TitleBox.Text = "视频会议";
        // The suggested start is ten minutes from now, so it passes the "not in the past" check
        // when submitted without changes.
        var next = DateTime.Now.AddMinutes(10);
        StartDateBox.Text = next.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        StartTimeBox.Text = next.ToString("HH:mm", CultureInfo.InvariantCulture);
        DurationCombo.ItemsSource = DurationLabels;
        // Index 3 selects the 60-minute entry.
        DurationCombo.SelectedIndex = 3;
        Closed += (_, _) => _closed = true;
        Loaded += (_, _) =>
        {
            TitleBox.Focus();
            TitleBox.SelectAll();
        };
    }

    private async void OnCreateClick(object sender, RoutedEventArgs e)
    {
        // Stops a second submit (for example Enter pressed again) while a request is pending, and
        // stops any submit after the window has closed.
        if (_busy || _closed)
        {
            return;
        }

        ClearError();
        var title = TitleBox.Text.Trim();
        if (title.Length == 0)
        {
            ShowError("请输入会议主题");
            TitleBox.Focus();
            return;
        }

        if (!TryReadStart(out var localStart))
        {
            return;
        }

        var now = DateTime.Now;
        // Allows a 30-second grace period because the input only has minute precision. At
        // 21:00:20, typing 21:00 gives 21:00:00, which is later than 20:59:50, so it is accepted.
        if (localStart <= now.AddSeconds(-30))
        {
            ShowError("开始时间需要晚于现在");
            StartTimeBox.Focus();
            StartTimeBox.SelectAll();
            return;
        }

        if (localStart > now.AddDays(30))
        {
            ShowError("开始时间不能超过 30 天");
            StartDateBox.Focus();
            StartDateBox.SelectAll();
            return;
        }

        var duration = SelectedDurationMinutes();
        SetBusy(true);
        try
        {
            // The parsed value has an unspecified Kind, and DateTimeOffset treats that as local
            // time. So the local zone's offset is applied before the conversion to Unix seconds.
            var startAt = new DateTimeOffset(localStart).ToUnixTimeSeconds();
            var created = await MeetingCreateFlow.CreateAsync(this, title, false, startAt, duration);
            // When there is no result, the dialog stays open with its inputs re-enabled by the
            // finally block.
            if (created == null || _closed)
            {
                return;
            }

            NordeLix.NordeLixLog.D($"meeting booked: no={created.MeetingNo} start={startAt} duration={duration}");
            var success = new MeetingBookSuccessWindow(created) { Owner = this };
            success.ShowDialog();
            // The success dialog is modal. The owner may have closed while it was open, and in
            // that case DialogResult is left alone.
            if (_closed)
            {
                return;
            }

            DialogResult = true;
            Close();
        }
        catch (MeetingApiException ex) when (ex.Code == 50040)
        {
            // Error code 50040 gets its own message and a contact dialog. Every other API error
            // falls through to the generic handler below.
            ShowError("当前账号未开通建会权限,请扫描下方二维码联系客服开通。");
            if (!_closed)
            {
                MeetingContactWindow.ShowDialog(this);
            }
        }
        catch (MeetingApiException ex)
        {
            ShowError(string.IsNullOrWhiteSpace(ex.Message) ? "创建会议失败，请稍后重试" : ex.Message);
        }
        catch (Exception ex)
        {
            NordeLix.NordeLixLog.D("meeting book failed: " + ex);
            // Errors that are not API errors are both logged and reported, and the user sees the
            // exception message.
            ErrorReporter.ReportError("other", "创建会议失败", ex, "book", new Dictionary<string, string> { ["op"] = "createMeeting" });
            ShowError("创建会议失败:" + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The date and time are parsed separately with the invariant culture. Formats without leading
    /// zeros are accepted, such as "9:05". Only the time of day is taken from the time parse, and
    /// it is added to the parsed date's midnight.
    /// </summary>
    private bool TryReadStart(out DateTime start)
    {
        start = default;
        if (!DateTime.TryParseExact(StartDateBox.Text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            ShowError("开始日期格式应为 2026-11-01");
            StartDateBox.Focus();
            StartDateBox.SelectAll();
            return false;
        }

        if (!DateTime.TryParseExact(StartTimeBox.Text.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            ShowError("开始时间格式应为 21:00");
            StartTimeBox.Focus();
            StartTimeBox.SelectAll();
            return false;
        }

        start = date.Date + time.TimeOfDay;
        return true;
    }

    private int SelectedDurationMinutes()
    {
        var index = DurationCombo.SelectedIndex;
        // No selection (index -1), or an index past the table, falls back to 60 minutes.
        if (index < 0 || index >= DurationMinutes.Length)
        {
            return 60;
        }

        return DurationMinutes[index];
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Locks every input and both buttons while a request runs, so nothing can be edited or
    /// cancelled mid-call.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        CreateButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        CreateButton.Content = busy ? "创建中…" : "创建预约";
        TitleBox.IsEnabled = !busy;
        StartDateBox.IsEnabled = !busy;
        StartTimeBox.IsEnabled = !busy;
        DurationCombo.IsEnabled = !busy;
    }

    private void ShowError(string message)
    {
        HintText.Text = message;
        HintText.Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43));
    }

    private void ClearError()
    {
        HintText.Text = "";
        // The hint colour stays red after clearing, so every later message in this window shows as
        // an error.
        HintText.Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43));
    }

    /// <summary>
    /// Returns the same text as DurationLabels for the listed values. Any other value becomes "N
    /// 分钟", so 75 gives "75 分钟".
    /// </summary>
    internal static string DurationLabel(int minutes)
    {
        return minutes switch
        {
            15 => "15 分钟",
            30 => "30 分钟",
            45 => "45 分钟",
            60 => "1 小时",
            90 => "90 分钟",
            120 => "2 小时",
            180 => "3 小时",
            _ => $"{minutes} 分钟"
        };
    }
}
