/*
 * Runs the irreversible account-closing flow. It checks a six-digit code and an agreement box,
 * requests the code with a resend countdown, then submits the closure and clears the local
 * sign-in. _busy, _countdown, the checkbox and the code text all feed UpdateState, which is called
 * after every change, so the buttons are never set directly elsewhere. Both requests share one
 * cancellation source. Closing the window cancels it, and the resulting OperationCanceledException
 * is swallowed, so no error appears after close.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NordeLix;
using BrivoDor.Meeting;

namespace BrivoDor;

/// <summary>
/// 注销账号确认窗口：校验码 + 勾选不可逆同意。
/// </summary>
public partial class CancelAccountWindow : Window
{
    /// <summary>
    /// Shared by both API calls; cancelled only when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private DispatcherTimer? _timer;
    /// <summary>
    /// Seconds left before another code may be requested; 0 means sending is allowed.
    /// </summary>
    private int _countdown;
    /// <summary>
    /// True while a request is in flight; it disables both the send and confirm buttons.
    /// </summary>
    private bool _busy;

    public CancelAccountWindow()
    {
        InitializeComponent();
        AppIcon.Apply(this);
        var name = MeetingAccountStore.DisplayName;
        var phone = MeetingAccountStore.Phone;
        // Name "A" with no phone shows "当前账号：A". A name and a phone both show, joined by " · ".
        // With neither, a generic signed-in line is used.
        AccountText.Text = string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone)
            ? "当前账号：已登录"
            : "当前账号：" + (string.IsNullOrWhiteSpace(name) ? phone : name)
                + (string.IsNullOrWhiteSpace(phone) ? "" : " · " + phone);
        AccountText.Visibility = Visibility.Visible;
        UpdateState();
        // Stopping the timer keeps ticks from updating controls after the window is gone.
        Closed += (_, _) => { _cts.Cancel(); _timer?.Stop(); };
    }

    /// <summary>
    /// Read on every use rather than cached, so a sign-in cleared elsewhere disables both actions
    /// at the next UpdateState.
    /// </summary>
    private static string? Token => MeetingAccountStore.Token;

    private bool CanSend => !_busy && _countdown == 0 && !string.IsNullOrWhiteSpace(Token);

    private bool CanSubmit => !_busy
                              && AgreeCheck.IsChecked == true
                              && IsSixDigits(CodeBox.Text)
                              && !string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// Null is treated as empty. The text is trimmed before the length check, and char.IsDigit also
    /// accepts non-ASCII decimal digits.
    /// </summary>
    private static bool IsSixDigits(string text) =>
        (text ?? "").Trim() is { Length: 6 } s && s.All(char.IsDigit);

    private void UpdateState()
    {
        SendCodeButton.IsEnabled = CanSend;
        SendCodeButton.Content = _countdown > 0 ? $"{_countdown}s" : "获取验证码";
        ConfirmButton.IsEnabled = CanSubmit;
        ConfirmButton.Content = _busy ? "正在注销…" : "确认注销";
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        // Filtering keeps only digits and at most six of them, so a pasted "12a34567" becomes
        // "123456". Writing the value back raises TextChanged again, but the second pass finds the
        // text unchanged and stops.
        var digits = new string((CodeBox.Text ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length > 6) digits = digits[..6];
        if (digits != CodeBox.Text)
        {
            CodeBox.Text = digits;
            // Replacing Text moves the caret, so it is put back at the end for continued typing.
            CodeBox.CaretIndex = digits.Length;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        UpdateState();
    }

    private void OnAgreeChanged(object sender, RoutedEventArgs e) => UpdateState();

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

    private async void OnSendCodeClick(object sender, RoutedEventArgs e)
    {
        // Re-checked because the handler may run even when the button state is stale.
        if (!CanSend) return;
        _busy = true;
        ErrorText.Visibility = Visibility.Collapsed;
        NoticeText.Visibility = Visibility.Collapsed;
        SendCodeButton.Content = "发送中…";
        UpdateState();
        try
        {
            var sent = await MeetingApi.SendCancelCodeAsync(Token!, _cts.Token);
            // TTL is floored to whole minutes with a minimum of 1: 300 s gives 5, and 90 s or 30 s
            // give 1.
            NoticeText.Text = $"验证码已发送，{Math.Max(1, sent.TtlSeconds / 60)} 分钟内有效";
            NoticeText.Visibility = Visibility.Visible;
            // A zero or negative cooldown still yields a one-second countdown.
            StartCountdown(Math.Max(1, sent.Cooldown));
        }
        catch (OperationCanceledException)
        {
        }
        catch (MeetingApiException ex)
        {
            ShowError(MessageFor(ex, "验证码发送失败，请稍后重试"));
            NordeLixLog.D($"cancel account send code failed: code={ex.Code} msg={ex.Message}");
        }
        catch (Exception ex)
        {
            ShowError("验证码发送失败，请稍后重试");
            NordeLixLog.D($"cancel account send code error: {ex.Message}");
        }
        finally
        {
            // Only _busy is reset here; a started countdown keeps the send button disabled until
            // it reaches 0.
            _busy = false;
            UpdateState();
        }
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        if (!CanSubmit) return;
        _busy = true;
        ErrorText.Visibility = Visibility.Collapsed;
        UpdateState();
        try
        {
            // The code is sent exactly as shown, already reduced to digits by OnCodeChanged.
            await MeetingApi.CancelAccountAsync(Token!, CodeBox.Text, _cts.Token);
            // 服务端已注销账号：清掉本地登录态。
            MeetingAccountStore.Clear();
            // On success _busy is left true, so both buttons stay disabled while the dialog
            // closes.
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
        }
        catch (MeetingApiException ex)
        {
            ShowError(MessageFor(ex, "注销失败，请稍后重试"));
            NordeLixLog.D($"cancel account failed: code={ex.Code} msg={ex.Message}");
            // Failure paths reset _busy themselves because there is no finally; the success path
            // must keep it set.
            _busy = false;
            UpdateState();
        }
        catch (Exception ex)
        {
            ShowError("网络错误，请稍后重试");
            NordeLixLog.D($"cancel account error: {ex.Message}");
            _busy = false;
            UpdateState();
        }
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }

    /// <summary>50004/50005/50033 → 提示重新登录。</summary>
    private static string MessageFor(MeetingApiException ex, string fallback)
    {
        // These codes always give the re-login message, whatever text the server sent. Otherwise
        // the server's message is preferred, and the fallback is used only when it is blank.
        if (ex.Code == 50004 || ex.Code == 50005 || ex.Code == 50033) return "登录状态已失效，请重新登录";
        if (!string.IsNullOrWhiteSpace(ex.Message)) return ex.Message;
        return fallback;
    }

    private void StartCountdown(int seconds)
    {
        // A stopped timer is replaced, so repeated sends never leave two timers ticking.
        _countdown = Math.Max(1, seconds);
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // With a cooldown of 60, the button shows "60s" and then counts down once per second.
            // At 0 the timer stops and the send button re-enables if the token is present and no
            // request is running.
            _countdown--;
            if (_countdown <= 0)
            {
                _countdown = 0;
                _timer?.Stop();
            }

            UpdateState();
        };
        _timer.Start();
        // Refreshes at once so the count shows before the first tick.
        UpdateState();
    }
}
