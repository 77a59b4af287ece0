/*
 * Settings dialog that shows account status and offers logout, account cancellation, privacy
 * policy, contact and an update request. The account area is redrawn from MeetingAccountStore on
 * open and on each Changed event. Logout needs two clicks. Update checking is left to the caller,
 * which reads CheckUpdateRequested after the window closes.
 */
using System.Diagnostics;
using System.Windows;
using NordeLix;
using BrivoDor.Meeting;

namespace BrivoDor;

/// <summary>设置窗口：账号状态、退出登录、隐私政策、联系我们、更新检查及版本信息。</summary>
public partial class HomeSettingsWindow : Window
{
    /// <summary>
    /// Trimmed at construction; an empty value shows "—".
    /// </summary>
    private readonly string _policyVersion;
    /// <summary>
    /// True after one logout click; the next click logs out.
    /// </summary>
    private bool _logoutArmed;

    /// <summary>用户点选"检查更新"时为 true（供调用方执行手动检查更新）。</summary>
    public bool CheckUpdateRequested { get; private set; }

    public HomeSettingsWindow(string policyVersion = "")
    {
        InitializeComponent();
        AppIcon.Apply(this);
        _policyVersion = (policyVersion ?? "").Trim();
        AboutText.Text = "小统智学 · 版本 0.3.64";
        PolicyVersionText.Text = "隐私政策 版本 " + (_policyVersion.Length > 0 ? _policyVersion : "—");
        UpdateAccount();
        MeetingAccountStore.Changed += OnAccountChanged;
        // Unsubscribing on close keeps the static event from holding closed windows and updating
        // their controls.
        Closed += (_, _) => MeetingAccountStore.Changed -= OnAccountChanged;
    }

    private void OnAccountChanged()
    {
        // Changed may fire off the UI thread; controls can only be touched on the dispatcher
        // thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(UpdateAccount);
            return;
        }
        UpdateAccount();
    }

    private void UpdateAccount()
    {
        var loggedIn = MeetingAccountStore.IsLoggedIn;
        var name = MeetingAccountStore.DisplayName;
        if (string.IsNullOrWhiteSpace(name)) name = loggedIn ? "已登录" : "未登录";
        var phone = MeetingAccountStore.Phone;

        AccountName.Text = name;
        AccountDetail.Text = loggedIn
            ? (phone.Length == 11
                ? $"{phone[..3]} {phone.Substring(3, 4)} {phone[7..]}"
                : phone)
            : "登录后可同步会议日程与回放";

        // 头像首字（取显示名首字）
        var initial = loggedIn && name.Length > 0 ? name[..1] : "";
        AccountInitial.Text = initial;
        AccountInitial.Visibility = initial.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // 未登录显示图标占位；已登录隐藏
        AccountIcon.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;

        LogoutButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        CancelAccountButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        // Disarms when logged out, so a later login starts with a plain logout button.
        if (!loggedIn) _logoutArmed = false;
        LogoutButton.Content = _logoutArmed ? "确认退出" : "退出登录";
    }

    private void OnPrivacyClick(object sender, RoutedEventArgs e) => OpenPrivacy();

    private void OnContactClick(object sender, RoutedEventArgs e) => MeetingContactWindow.ShowContactDialog(this);

    internal static void OpenPrivacy()
    {
        var url = "https://privacy.example/privacy";
        try
        {
            // Shell execute opens the link in the default browser; failures are only logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NordeLixLog.D("open privacy failed: " + ex.Message);
        }
    }

    private void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        // Set before Close so the caller sees it once the window has closed.
        CheckUpdateRequested = true;
        Close();
    }

    private void OnCancelAccountClick(object sender, RoutedEventArgs e)
    {
        var confirm = new CancelAccountWindow { Owner = this };
        // The dialog closes settings only when it returns true; cancelling leaves settings open.
        if (confirm.ShowDialog() == true) Close();
    }

    private void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        // 二次确认：第一次点击只切换按钮文案，再次点击才真正退出登录。
        if (!_logoutArmed)
        {
            _logoutArmed = true;
            LogoutButton.Content = "确认退出";
            return;
        }
        _logoutArmed = false;
        NordeLixLog.D("home settings: 退出登录,清本地会议 token");
        MeetingAccountStore.Clear();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
