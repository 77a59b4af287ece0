/*
 * Phone-and-SMS-code sign-in dialog that also registers new numbers. Every keystroke filters both
 * boxes to digits, and UpdateGate works out which buttons are usable from the shared flags (_busy,
 * _sending, _countdown) plus field validity. The two async handlers call MeetingApi, and a
 * successful login stores the returned token through MeetingAccountStore. When constructed with
 * required, Back is hidden, Esc and CloseWith(false) are ignored, and the title-bar close becomes
 * an application shutdown; only a successful login or ForceCloseForSystemGate closes the window
 * normally. Failures show inline, with host-resolution failures reported separately.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NordeLix;

namespace BrivoDor.Meeting;

/// <summary>
/// 手机验证码登录/注册窗口(Mockplus 设计转译)。登录时没有账号即自动注册,
/// 登录凭证落地到 MeetingAccountStore。
/// </summary>
public partial class MeetingLoginWindow : Window
{
    /// <summary>
    /// One-second timer for the resend cooldown; it is replaced by each new countdown and stopped
    /// when it reaches zero or the window closes.
    /// </summary>
    private DispatcherTimer? _countdownTimer;
    private int _countdown;
    /// <summary>
    /// _busy covers an in-flight login and _sending an in-flight code request; both disable their
    /// buttons through UpdateGate and make repeated clicks return early.
    /// </summary>
    private bool _busy;
    private bool _sending;
    /// <summary>
    /// Set by CloseWith just before closing, so OnClosing treats the close as intended and the
    /// login finally block skips refreshing a closed window.
    /// </summary>
    private bool _closedByDialog;
    private readonly bool _required;
    private bool _forceClosed;
    /// <summary>
    /// Set once a title-bar close under the gate has been turned into a shutdown, so the Closing
    /// that Shutdown raises again passes through instead of being cancelled.
    /// </summary>
    private bool _exitRequested;

    public MeetingLoginWindow(string meetingNo = "", bool required = false)
    {
        InitializeComponent();
        AppIcon.Apply(this);
        _required = required;
        if (_required) BackButton.Visibility = Visibility.Collapsed;
        // Prefills only when the box is blank, so text placed before load (for example through
        // PreviewFill) is kept; focus then goes to whichever field still needs input.
        Loaded += (_, _) =>
        {
            // 预填上一次验证过的手机号,省去重复输入。
            if (string.IsNullOrWhiteSpace(PhoneBox.Text))
                PhoneBox.Text = MeetingAccountStore.Phone;
            UpdateGate();
            if (PhoneBox.Text.Length == 0) PhoneBox.Focus();
            else CodeBox.Focus();
        };
        // Esc 直接取消登录窗口。
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            // 登录门禁无账号无法进入,Esc 不能关闭(与 X / Alt+F4 同款拦截)。
            if (_required) return;
            CloseWith(false);
        };
        // Runs before Loaded so the buttons start in a consistent state even before the phone
        // number is prefilled.
        UpdateGate();
    }

    private string Phone => PhoneBox.Text.Trim();
    private string Code => CodeBox.Text.Trim();
    private bool Agreed => AgreeToggle.IsChecked == true;

    /// <summary>
    /// Accepts exactly 11 digits starting with 1: "13800000000" passes, while "23800000000" or any
    /// 10-digit number fails.
    /// </summary>
    private bool ValidPhone =>
        Phone.Length == 11 && Phone.All(char.IsDigit) && Phone.StartsWith('1');
    private bool ValidCode => Code.Length == 6 && Code.All(char.IsDigit);

    private void UpdateGate()
    {
        if (LoginButton == null) return; // 构造期间首次触发
        // Login needs all four conditions; the send button below only needs a valid phone, no
        // request in flight and an expired cooldown.
        LoginButton.IsEnabled = !_busy && ValidPhone && ValidCode && Agreed;
        LoginButton.Content = _busy ? "正在登录…" : "登录";
        ClearPhoneButton.Visibility = Phone.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SendCodeButton.IsEnabled = !_sending && _countdown <= 0 && ValidPhone;
        SendCodeButton.Content = _countdown > 0 ? $"{_countdown}s" : "获取验证码";
    }

    private void OnFieldChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Both boxes share this handler, so both are sanitized on any change; a box that is
        // already clean returns early at the equality check.
        SanitizeDigits(PhoneBox, 11);
        SanitizeDigits(CodeBox, 6);
        UpdateGate();
    }

    /// <summary>抛弃非数字并裁剪到最大位数,光标不越界。</summary>
    private static void SanitizeDigits(System.Windows.Controls.TextBox box, int maxDigits)
    {
        var raw = box.Text;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length > maxDigits) digits = digits[..maxDigits];
        // Assigning Text below raises TextChanged again, and this ordinal check is what stops that
        // second pass from rewriting the text and recursing.
        if (string.Equals(raw, digits, StringComparison.Ordinal)) return;
        // 光标按被删掉的字符数前移,再 clamp 到新串长度。
        var stripped = raw.Length - digits.Length;
        // Example: raw "13a8" with the caret at 4 gives digits "138" and stripped 1, so the caret
        // lands at 3, right after the 8.
        var newCaret = Math.Max(0, box.CaretIndex - stripped);
        box.Text = digits;
        box.CaretIndex = Math.Min(newCaret, digits.Length);
    }

    private void OnAgreeChanged(object sender, RoutedEventArgs e) => UpdateGate();

    private void OnClearPhoneClick(object sender, RoutedEventArgs e)
    {
        PhoneBox.Text = "";
        PhoneBox.Focus();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        NoticeText.Visibility = Visibility.Collapsed;
    }

    private void ShowNotice(string message)
    {
        NoticeText.Text = message;
        NoticeText.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void ClearMessages()
    {
        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
        NoticeText.Text = "";
        NoticeText.Visibility = Visibility.Collapsed;
    }

    private async void OnSendCodeClick(object sender, RoutedEventArgs e)
    {
        // Repeats the button gate, so a click that arrives while a request or cooldown is running
        // does nothing.
        if (_sending || _countdown > 0) return;
        if (!ValidPhone)
        {
            ShowError("请输入正确的 11 位手机号");
            PhoneBox.Focus();
            return;
        }
        _sending = true;
        UpdateGate();
        ClearMessages();
        try
        {
            var sent = await MeetingApi.SendLoginCodeAsync(Phone);
            // Non-positive server values fall back to a 60-second cooldown and 900-second
            // validity. TtlSeconds 0 therefore shows 15 minutes, while TtlSeconds 30 still shows 1
            // minute because of the Math.Max floor.
            var cooldown = sent.Cooldown > 0 ? sent.Cooldown : 60;
            var ttl = sent.TtlSeconds > 0 ? sent.TtlSeconds : 900;
            ShowNotice($"验证码已发送,{Math.Max(1, ttl / 60)} 分钟内有效");
            StartCountdown(cooldown);
            CodeBox.Focus();
        }
        catch (MeetingApiException ex)
        {
            // For API errors, an extra report is sent only for host-resolution failures, followed
            // by a message from ErrorTextFor; any other exception is reported under op sendCode
            // and shown with its raw message.
            ReportIfHostFailure(ex, "sendCode");
            ShowError(ErrorTextFor(ex));
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportError("auth", "验证码发送失败", ex, "login", new Dictionary<string, string>
            {
                ["op"] = "sendCode",
            });
            ShowError("验证码发送失败:" + ex.Message);
        }
        finally
        {
            // Cleared on every path so the button re-enables after a failure; after a successful
            // send, the cooldown keeps it disabled.
            _sending = false;
            UpdateGate();
        }
    }

    private void StartCountdown(int seconds)
    {
        // Stopping the old timer first keeps two timers from decrementing the same counter.
        _countdownTimer?.Stop();
        // seconds 来自服务端响应;保底兜底,杜绝异常值立刻归零(界面闪一下就解锁)。
        _countdown = Math.Max(1, seconds);
        UpdateGate();
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) =>
        {
            _countdown--;
            // Clamps to zero and drops the timer, so the button text reverts and a later
            // StartCountdown begins fresh.
            if (_countdown <= 0)
            {
                _countdownTimer?.Stop();
                _countdownTimer = null;
                _countdown = 0;
            }
            UpdateGate();
        };
        _countdownTimer.Start();
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!ValidPhone)
        {
            ShowError("请输入正确的 11 位手机号");
            PhoneBox.Focus();
            return;
        }
        if (!ValidCode)
        {
            ShowError("请输入 6 位短信验证码");
            CodeBox.Focus();
            return;
        }
        if (!Agreed)
        {
            ShowError("请先阅读并同意《隐私政策》");
            return;
        }
        _busy = true;
        ClearMessages();
        UpdateGate();
        try
        {
            var signed = await MeetingApi.LoginByCodeAsync(Phone, Code);
            // A response without a token becomes a MeetingApiException, so it takes the same error
            // path as a server failure and nothing is saved.
            if (string.IsNullOrWhiteSpace(signed.Token))
                throw new MeetingApiException("登录响应异常(缺少登录凭证)");
            MeetingAccountStore.Save(signed.Token, signed.User.Phone, signed.User.DisplayName);
            NordeLixLog.D($"login by code ok: phone={Phone} registered={signed.Registered} userId={signed.User.Id}");
            // The stored phone and display name come from the response's user, not from the boxes.
            CloseWith(true);
        }
        catch (MeetingApiException ex)
        {
            ReportIfHostFailure(ex, "loginByCode");
            ShowError(ErrorTextFor(ex));
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportError("auth", "验证码登录失败", ex, "login", new Dictionary<string, string>
            {
                ["op"] = "loginByCode",
            });
            ShowError("网络错误:" + ex.Message);
        }
        finally
        {
            _busy = false;
            // After a successful close the controls belong to a closed window, so the gate is
            // refreshed only when login failed.
            if (!_closedByDialog) UpdateGate();
        }
    }

    private void CloseWith(bool result)
    {
        // 登录门禁:必须登录,关闭/取消不放行。
        if (_required && !result && !_forceClosed) return;
        _closedByDialog = true;
        // WPF throws InvalidOperationException when DialogResult is set on a window not opened
        // with ShowDialog; the exception is swallowed so Close still runs.
        try { DialogResult = result; } catch (InvalidOperationException) { }
        Close();
    }

    /// <summary>
    /// 系统层强制更新放行:绕过登录门禁对「取消」的拦截,关闭窗口后交由强更画面处理。
    /// 其他关闭路径仍然被门禁拦截。
    /// </summary>
    internal void ForceCloseForSystemGate()
    {
        _forceClosed = true;
        // Sets the flag before CloseWith, so both its gate check and OnClosing let this close
        // through.
        CloseWith(false);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // 门禁场景下直接点窗口 X / Alt+F4 等同于「退出 App」:
        // 没登录不放行(登录窗是唯一入口,留着无意义),登录成功也能正常退出。
        if (_required && !_forceClosed && !_closedByDialog && !_exitRequested)
        {
            // Cancels this close and queues the shutdown on the dispatcher instead of running it
            // inside the Closing handler; the flag lets the next Closing pass.
            _exitRequested = true;
            e.Cancel = true;
            NordeLixLog.D("login gate: X / Alt+F4 → 退出 App");
            Dispatcher.BeginInvoke((System.Action)ExitApplication);
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Reports whether a title-bar close under the gate was turned into an application exit.
    /// </summary>
    internal bool ExitRequested => _exitRequested;

    private static void ExitApplication()
    {
        try { System.Windows.Application.Current?.Shutdown(); }
        catch (Exception ex) { NordeLixLog.D("login gate: 退出 App 失败 " + ex.Message); }
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => CloseWith(false);

    private void OnContactClick(object sender, RoutedEventArgs e) =>
        MeetingContactWindow.ShowContactDialog(this);

    private void OnPrivacyClick(object sender, RoutedEventArgs e) =>
        HomeSettingsWindow.OpenPrivacy();

    /// <summary>设置入口:登录页也要能「检查更新」。</summary>
    private void OnGearClick(object sender, RoutedEventArgs e)
    {
        var settings = new HomeSettingsWindow(PrivacyConsentStore.AgreedVersion) { Owner = this };
        settings.ShowDialog();
        // Continues only when the settings window asked for an update check.
        if (!settings.CheckUpdateRequested) return;
        var manual = new AppUpdateManualWindow { Owner = this };
        manual.ShowDialog();
        // 手动检查命中强制更新 → 必须明确退出,托交系统强更画面(只 Close 会被门禁拦下)。
        if (manual.ForceHandoffPayload is {} payload)
        {
            ForceCloseForSystemGate();
            AppUpdate.PresentForceUpdate(payload);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the countdown so its Tick no longer touches this window's controls after close.
        _countdownTimer?.Stop();
        _countdownTimer = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// 解析域名本身不可达(HostResolutionFailure):写一条独立原因的上报,好把少数真·服务端 -1 和
    /// 用户环境 DNS 问题分开统计;真·HTTP 错误仍走各调用点原上报。
    /// </summary>
    private static void ReportIfHostFailure(MeetingApiException ex, string op)
    {
        // Only code -1 errors that MeetingEndpointFallback classifies as host-resolution failures
        // are reported here, tagged with the operation and the API host name.
        if (ex.Code != -1
            || !MeetingEndpointFallback.IsHostResolutionFailure(ex)) return;
        ErrorReporter.ReportErrorText("network", "HostResolutionFailure",
            MeetingEndpointFallback.HostOf(MeetingApi.BaseUrl) + " 域名解析失败", "login",
            new Dictionary<string, string> { ["op"] = op });
    }

    /// <summary>错误码转中文文案;服务端给了 Message 就优先用(保留具体原因)。</summary>
    private static string ErrorTextFor(MeetingApiException e)
    {
        // A non-blank message with a positive code wins over the table, which applies only when
        // the message is blank or the code is not positive. For example, 50034 with an empty
        // message gives the mapped text, while code -1 with message "timeout" falls to the default
        // arm and returns "timeout".
        if (!string.IsNullOrWhiteSpace(e.Message) && e.Code > 0) return e.Message;
        return e.Code switch
        {
            50004 => "该账号已停用,请联系管理员",
            50005 or 50033 => "登录已失效,请重新登录",
            50015 => "手机号格式不正确",
            50034 => "验证码错误或已过期",
            50036 => "短信服务未配置,请联系管理员",
            50037 => "验证码发送失败,请稍后重试",
            50038 => "验证码错误次数过多,请稍后重试",
            _ => string.IsNullOrWhiteSpace(e.Message) ? "操作失败,请稍后重试" : e.Message,
        };
    }

    // ───── 截图预览用 API ─────
    internal void PreviewFill(string phone, string code, bool agreed = true)
    {
        // Setting Text raises TextChanged, so these values go through the same digit filtering as
        // typed input.
        PhoneBox.Text = phone;
        CodeBox.Text = code;
        AgreeToggle.IsChecked = agreed;
        UpdateGate();
    }
}
