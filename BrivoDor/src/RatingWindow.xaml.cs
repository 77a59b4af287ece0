/*
 * Shows a rating card after a class, keeps the student's score, tag and comment choices in step
 * with the controls, and posts the result as JSON. The constructor checks a score radio, which
 * runs OnScoreChanged to build the tag chips for that band. Tag clicks and score changes edit the
 * _selectedTags set, which gates the submit button through UpdateSubmitState. OnSubmit takes the
 * current band's selected tags, locks the card with SetBusy and awaits PostRatingAsync, which
 * returns null on success or a message to show. Success disables the card and closes it after a
 * short delay, while failure turns the submit button into a retry.
 */
using NordeLix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BrivoDor;

/// <summary>
/// Class rating card shown after a lecture ends. The student picks a score
/// (one of three radios), at least one tag from the band matching that score,
/// and an optional comment. Submit POSTs /api/v1/ratings; "稍后评价" or closing
/// the card records no score.
/// </summary>
public partial class RatingWindow : Window
{
    /// <summary>
    /// Identity values for the request body, with null already turned into an empty string and
    /// whitespace trimmed. A uid of 0 means none and is left out of the payload.
    /// </summary>
    private readonly string _roomId;
    private readonly string _participantId;
    private readonly uint _uid;

    // Lesson context for the header: end time, then host / lesson / course /
    // duration. Missing values degrade to empty and each header row collapses
    // independently.
    private readonly string _hostName;
    private readonly string _skuName;
    private readonly string _lessonId;
    private readonly string _meetingToken;
    private readonly string _sessionId;
    private readonly long _startTime;
    private readonly long _endTime;
    private readonly long _endedAt;

    /// <summary>
    /// Holds only tags of the band currently on screen, because a switch between the negative and
    /// positive groups clears it. Its count alone decides whether submit is enabled.
    /// </summary>
    private readonly HashSet<string> _selectedTags = new();
    /// <summary>
    /// _tagGroupReady is false until the first OnScoreChanged, so that first call always builds the
    /// chips. _failed marks a shown error that ClearFailure undoes on the next edit.
    /// </summary>
    private bool _negativeTagGroup;
    private bool _tagGroupReady;
    private bool _submitting;
    private bool _submitted;
    private bool _failed;

    /// <summary>
    /// Pause after the success hint before the card closes itself.
    /// </summary>
    private const int SuccessCloseDelayMs = 1200;
    private const int CommentMaxLength = 500;

    // Score-conditioned tag sets: one for "dissatisfied", one for the satisfied
    // scores, 12 each, arranged in 3 columns. Switching between the two groups
    // rebuilds the chips and clears any selection.
    private static readonly string[] RatingTagsPositive =
        { "认真负责", "因材施教", "会抓重点", "表达清晰", "提前备课", "考点精准",
          "亲和力强", "感染力强", "互动性强", "效果显著", "高颜值", "幽默风趣" };
    private static readonly string[] RatingTagsNegative =
        { "逻辑混乱", "枯燥乏味", "经验不足", "敷衍了事", "心不在焉", "沟通生硬",
          "互动性差", "言语不当", "仪表邋遢", "负能量多", "学不到东西", "时间观念差" };

    /// <summary>
    /// Every string argument may be null and is trimmed. Time arguments are Unix seconds, where 0
    /// or less means unknown.
    /// </summary>
    public RatingWindow(string roomId, string participantId, uint uid, string hostName, string skuName,
        int initialScore = 0, string lessonId = "", long startTime = 0, long endTime = 0, long endedAt = 0,
        IEnumerable<string>? initialTags = null, string initialComment = "", string meetingToken = "",
        string sessionId = "")
    {
        _roomId = (roomId ?? "").Trim();
        _participantId = (participantId ?? "").Trim();
        _uid = uid;
        _hostName = (hostName ?? "").Trim();
        _skuName = (skuName ?? "").Trim();
        _lessonId = (lessonId ?? "").Trim();
        _meetingToken = (meetingToken ?? "").Trim();
        _sessionId = (sessionId ?? "").Trim();
        _startTime = startTime;
        _endTime = endTime;
        _endedAt = endedAt;

        // Checking a radio below fires OnScoreChanged, which needs the named elements that
        // InitializeComponent creates.
        InitializeComponent();
        AppIcon.Apply(this);
        var work = SystemParameters.WorkArea;
        // Caps the card at 90% of the screen work area (760 when the area reports no height).
        // Taller content then scrolls inside the ScrollViewer instead of growing the window.
        MaxHeight = work.Height > 0 ? work.Height * 0.9 : 760;
        FillHeader();
        // Any initialScore outside 1..3, including the default 0, starts on 满意 (2).
        int seed = initialScore is >= 1 and <= 3 ? initialScore : 2;
        switch (seed)
        {
            // Setting IsChecked runs OnScoreChanged, which clears _selectedTags on its first call.
            // That is why the initial tags are seeded only after this switch.
            case 1: ScoreDissatisfied.IsChecked = true; break;
            case 3: ScoreVerySatisfied.IsChecked = true; break;
            default: ScoreSatisfied.IsChecked = true; break;
        }

        // Seed the echoed-back tags BEFORE RebuildTagChips so each matching
        // chip is built as checked. Unknown tags are dropped silently.
        if (initialTags != null)
        {
            // Only tags offered by the seeded score's band are kept. For example, with score 1 a
            // positive tag such as "认真负责" is dropped.
            var band = RatingTagsFor(SelectedScore);
            foreach (string t in initialTags)
            {
                string trimmed = (t ?? "").Trim();
                if (trimmed.Length > 0 && band.Contains(trimmed)) _selectedTags.Add(trimmed);
            }
        }
        // Rebuilds the chips a second time so the seeded tags show as checked.
        RebuildTagChips(SelectedScore);
        // The handler is attached before the initial comment is set, so setting that text also
        // hides the placeholder.
        CommentBox.TextChanged += (_, _) => CommentPlaceholder.Visibility =
            CommentBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!string.IsNullOrEmpty(initialComment))
            CommentBox.Text = initialComment.Length > CommentMaxLength ? initialComment[..CommentMaxLength] : initialComment;
        UpdateSubmitState();

        PreviewKeyDown += OnPreviewKeyDown;
        // _closeReason is filled in by OnSubmit, OnSkip or OnClosing before this runs.
        Closed += (_, _) => NordeLixLog.D($"rating window closed: reason={_closeReason} decided={_userDecided} " +
            $"submitted={_submitted} score={SelectedScore} tags={_selectedTags.Count}");
        // Logs only whether a meeting token was supplied, not the token itself.
        NordeLixLog.D($"rating window open roomId={_roomId} participantId={_participantId} uid={uid} " +
            $"initialScore={initialScore} lessonId={_lessonId} endedAt={_endedAt} " +
            $"meetingToken={(string.IsNullOrEmpty(meetingToken) ? "no" : "yes")}");
    }

    /// <summary>
    /// Set only after the server accepts the rating. Until then the score stays 0, the tags are
    /// empty and the comment is "".
    /// </summary>
    public int SubmittedScore { get; private set; }
    public List<string> SubmittedTags { get; private set; } = new();
    public string SubmittedComment { get; private set; } = "";

    /// <summary>
    /// Returns 0 when no radio is checked.
    /// </summary>
    private int SelectedScore => ScoreVerySatisfied.IsChecked == true ? 3
        : ScoreSatisfied.IsChecked == true ? 2
        : ScoreDissatisfied.IsChecked == true ? 1 : 0;

    // The effective tag set = checked tags that the current score band offers,
    // in band order.
    public IReadOnlyList<string> SelectedTags => RatingTagsFor(SelectedScore)
        .Where(_selectedTags.Contains).ToList();

    /// <summary>True once the user dismissed the card deliberately (submit,
    /// 稍后评价 or the close button) as opposed to any other close.</summary>
    public bool UserDecided => _userDecided;

    /// <summary>
    /// Score 1 maps to the negative tags. Every other value, including 0, maps to the positive
    /// tags.
    /// </summary>
    private static IReadOnlyList<string> RatingTagsFor(int score) =>
        score == 1 ? RatingTagsNegative : RatingTagsPositive;

    // -- rendering -------------------------------------------------------

    private void FillHeader()
    {
        // An unknown or out-of-range end time collapses the whole row rather than showing only a
        // label.
        string endedText = FormatEndTime(_endedAt);
        EndTimeText.Text = endedText.Length > 0 ? "上课结束时间：" + endedText : "";
        EndTimeText.Visibility = endedText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Values are joined in the order host, lesson, course, duration, skipping empty ones. With
        // no lesson id, for example, the result is "host / course / 1.5小时".
        var parts = new List<string>();
        if (_hostName.Length > 0) parts.Add(_hostName);
        if (_lessonId.Length > 0) parts.Add(_lessonId);
        if (_skuName.Length > 0) parts.Add(_skuName);
        string duration = FormatDuration(_startTime, _endTime);
        if (duration.Length > 0) parts.Add(duration);
        MetaText.Text = string.Join(" / ", parts);
        MetaText.Visibility = parts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The host name is shown again above the tag grid, and that line collapses when the name
        // is empty.
        SectionHostText.Text = _hostName;
        SectionHostText.Visibility = _hostName.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // `yyyy-MM-dd HH:mm` in the local time zone.
    private static string FormatEndTime(long epochSec)
    {
        // Values outside what DateTimeOffset can represent throw ArgumentOutOfRangeException,
        // which the catch turns into "".
        if (epochSec <= 0) return "";
        try
        {
            DateTimeOffset t = DateTimeOffset.FromUnixTimeSeconds(epochSec).ToLocalTime();
            return t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException) { return ""; }
    }

    // Duration rounded to the nearest half hour, at least 0.5 hours —
    // "1小时" / "1.5小时" / "2小时". Skips missing or degenerate ranges.
    private static string FormatDuration(long startTime, long endTime)
    {
        if (startTime <= 0 || endTime <= 0 || endTime <= startTime) return "";
        // Works in half-hour units. For example, 5400 s gives 5400*2/3600 = 3, which shows as
        // "1.5小时". 4500 s gives 2.5, which rounds away from zero to 3. 600 s gives 0.33, which
        // rounds to 0 and is raised to 1, showing "0.5小时".
        long hoursX2 = (long)Math.Round((endTime - startTime) * 2.0 / 3600.0, MidpointRounding.AwayFromZero);
        if (hoursX2 < 1) hoursX2 = 1;
        return hoursX2 % 2 != 0 ? $"{hoursX2 / 2}.5小时" : $"{hoursX2 / 2}小时";
    }

    // Enter is swallowed everywhere except in the comment box.
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        NordeLixLog.D($"rating key: {e.Key} (score={SelectedScore} submitted={_submitted})");
        // Marking Enter handled in the preview phase keeps it from reaching the focused button or
        // chip. Inside the comment box it still inserts a line break.
        if (e.Key == Key.Enter && !IsCommentBoxFocused())
            e.Handled = true;
    }

    private bool IsCommentBoxFocused()
    {
        if (CommentBox == null) return false;
        // Walks up from the focused element, using visual parents for visuals and logical parents
        // otherwise, so focus on any element nested inside the comment box also counts.
        for (DependencyObject? focus = Keyboard.FocusedElement as DependencyObject;
             focus != null;
             focus = focus is Visual || focus is Visual3D
                ? VisualTreeHelper.GetParent(focus)
                : focus is FrameworkElement || focus is FrameworkContentElement
                    ? LogicalTreeHelper.GetParent(focus)
                    : null)
        {
            if (focus == CommentBox) return true;
        }
        return false;
    }

    // -- interactions ----------------------------------------------------

    private void OnScoreChanged(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still connecting the
        // named elements. Ignore those.
        if (SubmitButton == null || TagPanel == null) return;
        // The score the user just chose = whichever radio fired (falling back to
        // the checked state otherwise).
        int chosen = ReferenceEquals(sender, ScoreDissatisfied) ? 1
            : ReferenceEquals(sender, ScoreVerySatisfied) ? 3
            : ReferenceEquals(sender, ScoreSatisfied) ? 2
            : SelectedScore;
        // A result of 0 can only come from the fallback when no radio is checked.
        if (chosen <= 0) return;

        // Moving between the negative and positive tag groups clears the
        // selection and rebuilds the chips; moving within a group keeps them.
        bool negative = chosen == 1;
        // Moving from 2 to 3 keeps the chosen tags. Moving from 3 to 1 clears them, because the
        // negative group offers none of the positive tags.
        if (!_tagGroupReady || negative != _negativeTagGroup)
        {
            _tagGroupReady = true;
            _negativeTagGroup = negative;
            _selectedTags.Clear();
            RebuildTagChips(chosen);
        }

        UpdateSubmitState();
        if (!_submitting && !_submitted)
            NordeLixLog.D($"rating card selected: score={chosen}");
        // Any change after a failed submit resets the retry label and the error hint.
        ClearFailure();
    }

    // One toggle chip per band tag (12 in a 3-column grid); tags may be
    // toggled on/off independently before submit.
    private void RebuildTagChips(int score)
    {
        TagPanel.Children.Clear();
        // Needs a Style resource keyed "RatingTagChip" reachable from this window, because
        // FindResource throws when the key is missing.
        var band = RatingTagsFor(score <= 0 ? 2 : score);
        for (int i = 0; i < band.Count; i++)
        {
            string tag = band[i];
            // Chips are built checked from _selectedTags, which lets seeded tags appear selected.
            var chip = new ToggleButton
            {
                Content = tag,
                Tag = tag,
                Style = (Style)FindResource("RatingTagChip"),
                IsChecked = _selectedTags.Contains(tag),
                Margin = new Thickness(0, 0, (i % 3 == 2 ? 0 : 8), 8)
            };
            chip.Click += OnTagClick;
            TagPanel.Children.Add(chip);
        }
    }

    private void OnTagClick(object sender, RoutedEventArgs e)
    {
        if (SubmitButton == null) return;
        // The chip's Tag carries its tag text. By the time Click fires, ToggleButton has already
        // flipped IsChecked, so the check reads the new state.
        if (sender is not ToggleButton chip || chip.Tag is not string tag) return;
        if (chip.IsChecked == true) _selectedTags.Add(tag);
        else _selectedTags.Remove(tag);
        UpdateSubmitState();
        NordeLixLog.D($"rating tag {(chip.IsChecked == true ? "selected" : "cleared")}: {tag} " +
            $"(count={_selectedTags.Count} score={SelectedScore})");
        ClearFailure();
    }

    // Submit stays disabled until at least one tag is selected.
    private void UpdateSubmitState()
    {
        if (SubmitButton == null) return;
        bool ready = _selectedTags.Count > 0;
        // Submit needs at least one tag, no request in flight and no earlier success.
        SubmitButton.IsEnabled = ready && !_submitting && !_submitted;
        if (TagHintText != null)
            TagHintText.Visibility = ready || _submitting || _submitted ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ClearFailure()
    {
        // Does nothing while a request is running or after success, so the retry state is only
        // left through a user edit.
        if (!_failed || _submitting || _submitted) return;
        _failed = false;
        SubmitButton.Content = "提交评价";
        SetHint("", "LightTextSecondary");
    }

    // Logged from the Closed handler: any close the user did not choose is
    // recorded as "closed-without-decision".
    private string _closeReason; // "submitted" | "skip" | "closed-without-decision"
    private bool _userDecided;

    protected override void OnClosing(CancelEventArgs e)
    {
        // OnClosing runs for every close, including the automatic one after success. The reason is
        // only overwritten when neither submit nor skip set _userDecided.
        if (!_userDecided) _closeReason = "closed-without-decision";
        base.OnClosing(e);
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // The flags stop a second submit from starting while one is awaiting or after one has
        // succeeded.
        if (_submitting || _submitted) return;
        int score = SelectedScore;
        if (score <= 0 || _selectedTags.Count == 0) return;

        // Send the score with the selected tags of the band matching it,
        // in band order.
        var band = RatingTagsFor(score);
        // Filtering by the band again sends the tags in the band's display order, not the order
        // they were clicked.
        var tags = band.Where(_selectedTags.Contains).ToList();
        string comment = (CommentBox.Text ?? "").Trim();

        // The decision and its reason are recorded before the request is sent.
        _userDecided = true;
        _closeReason = "submitted";
        SetBusy(true);
        try
        {
            string? error = await PostRatingAsync(score, tags, comment);
            if (error == null)
            {
                _submitted = true;
                SubmittedScore = score;
                SubmittedTags = tags;
                SubmittedComment = comment;
                // SetBusy(false) re-enables every control, so the lines after it disable them
                // again and keep the accepted rating read-only.
                SetBusy(false);
                OptionsPanel.IsEnabled = false;
                TagPanel.IsEnabled = false;
                CommentBox.IsEnabled = false;
                CloseButton.IsEnabled = false;
                UpdateSubmitState();
                SetHint("评价已提交，感谢反馈", "TokSuccess");
                await Task.Delay(SuccessCloseDelayMs);
                // Closes only if the window is still loaded after the delay.
                if (IsLoaded) Close();
            }
            else
            {
                ShowFailure(error);
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("rating submit unexpected: " + ex.Message);
            ErrorReporter.ReportError("other", "评价提交异常", ex, "rating", new Dictionary<string, string> { ["op"] = "ratingSubmit" });
            ShowFailure("提交失败,请稍后重试");
        }
    }

    // 稍后评价 — student closes without a score.
    private void OnSkip(object sender, RoutedEventArgs e)
    {
        _userDecided = true;
        _closeReason = "skip";
        NordeLixLog.D($"rating skipped (score={SelectedScore} tags={_selectedTags.Count})");
        // Setting DialogResult throws InvalidOperationException when the window was not opened
        // with ShowDialog. In that case Close alone dismisses it.
        try { DialogResult = false; } catch (InvalidOperationException) { }
        Close();
    }

    // -- network ---------------------------------------------------------

    private void SetBusy(bool busy)
    {
        // Locks or unlocks score, tags, comment and skip together, then lets UpdateSubmitState
        // decide the submit button from the new _submitting value.
        _submitting = busy;
        OptionsPanel.IsEnabled = !busy;
        TagPanel.IsEnabled = !busy;
        CommentBox.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        SubmitButton.Content = busy ? "提交中…" : "提交评价";
        UpdateSubmitState();
        if (busy) SetHint("", "LightTextSecondary");
    }

    private void ShowFailure(string message)
    {
        // SetBusy(false) comes first because it resets the button label; the label is then
        // replaced with "重试".
        SetBusy(false);
        _userDecided = false;
        _failed = true;
        SubmitButton.Content = "重试";
        SubmitButton.IsEnabled = _selectedTags.Count > 0;
        SetHint(message, "LightError");
    }

    private void SetHint(string text, string brushKey)
    {
        // A resource reference, not a fixed brush, so the colour follows later changes to the
        // keyed brush.
        HintText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        HintText.Text = text;
    }

    /// <summary>
    /// Returns null when the server accepts the rating, or otherwise a message to show. Every
    /// failure path ends in a return value, so the method does not throw to OnSubmit.
    /// </summary>
    private async Task<string?> PostRatingAsync(int score, List<string> tags, string comment)
    {
        try
        {
            var http = NordeLixApi.MakeSession();
            var payload = new Dictionary<string, object?>
            {
                ["roomId"] = _roomId,
                ["score"] = score,
                ["tags"] = tags,
                ["comment"] = comment
            };
            // With a meeting token, the token stands in for participantId, uid and sessionId, and
            // those three are not sent.
            if (_meetingToken.Length > 0)
            {
                payload["meetingToken"] = _meetingToken;
            }
            else
            {
                if (_participantId.Length > 0) payload["participantId"] = _participantId;
                if (_uid != 0) payload["uid"] = _uid;
                if (_sessionId.Length > 0) payload["sessionId"] = _sessionId;
            }
            if (_lessonId.Length > 0) payload["lessonId"] = _lessonId;
            if (_hostName.Length > 0) payload["hostName"] = _hostName;
            if (_skuName.Length > 0) payload["skuName"] = _skuName;
            // Best-effort device id from the crash uploader; omitted when empty.
            string uploaderDeviceId = CrashUploader.ReadDeviceId();
            if (uploaderDeviceId.Length > 0) payload["deviceId"] = uploaderDeviceId;

            // Values are typed object, so the serializer writes them by runtime type: the score
            // and uid as numbers and tags as an array of strings.
            string json = JsonSerializer.Serialize(payload);
            NordeLixLog.D($"rating submit: roomId={_roomId} score={score} identity={(_meetingToken.Length > 0 ? "meeting" : "participant")} participantId={_participantId} " +
                $"tags={tags.Count} " +
                    $"commentLength={comment.Length}");
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // One 10-second budget covers both sending the request and reading the body. Expiry
            // surfaces as OperationCanceledException.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var resp = await http.PostAsync("https://bizserver.example/api/v1/ratings", content, cts.Token);
            string body = await resp.Content.ReadAsStringAsync(cts.Token);
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // A missing or non-numeric code counts as -1, so only an explicit code of 0 means
                // success, whatever the HTTP status.
                int code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : -1;
                string? message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                if (code == 0)
                {
                    NordeLixLog.D($"rating submitted ({(int)resp.StatusCode})");
                    return null;
                }
                NordeLixLog.D($"rating rejected: code={code} message={message} ({(int)resp.StatusCode})");
                // The server's message is shown as is when present; otherwise a generic text with
                // the HTTP status is built.
                return string.IsNullOrWhiteSpace(message) ? $"提交失败(HTTP {(int)resp.StatusCode}),请稍后重试" : message;
            }
            catch (JsonException)
            {
                NordeLixLog.D($"rating response not json ({(int)resp.StatusCode}): {Truncate(body)}");
                ErrorReporter.ReportErrorText("network", "rating response", $"评价回包不是 JSON(HTTP {(int)resp.StatusCode})", "rating", new Dictionary<string, string> { ["status"] = ((int)resp.StatusCode).ToString() });
                return $"提交失败(HTTP {(int)resp.StatusCode}),请稍后重试";
            }
        }
        catch (OperationCanceledException)
        {
            NordeLixLog.D("rating submit timeout");
            ErrorReporter.ReportErrorText("network", "rating timeout", "评价提交超时(10s)", "rating", null);
            return "提交超时,请检查网络后重试";
        }
        catch (Exception ex)
        {
            NordeLixLog.D("rating submit failed: " + ex.Message);
            ErrorReporter.ReportError("network", "评价提交失败", ex, "rating", null);
            return "网络异常,提交失败,请检查网络后重试";
        }
    }

    /// <summary>
    /// Caps logged response bodies at 200 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length > 200 ? s[..200] : s;
}
