/*
 * Code-behind for the consent dialog. The constructor picks the first-time or the policy-updated
 * title and intro text. Agree sets DialogResult to true, and Decline sets it to false only after
 * the user confirms an OK/Cancel warning. In preview mode both buttons just close the window and
 * leave DialogResult unset.
 */
using System.Windows;

namespace BrivoDor;

/// <summary>
/// 首次启动 / 政策更新时的隐私同意弹窗。壳只负责展示与按钮回传:
/// 同意 -> DialogResult=true;
/// 不同意 -> 先二次确认,确认后 DialogResult=false。
/// 政策正文链接在浏览器打开。
/// </summary>
public partial class PrivacyConsentWindow : Window
{
    /// <summary>政策正文地址。</summary>
    private const string PrivacyPolicyUrl = "https://policy-server.example/privacy";

    private readonly bool _preview;

    public PrivacyConsentWindow() : this(false, false)
    {
    }

    /// <summary>重新同意场景:"政策条款已更新,请重新确认"。</summary>
    public PrivacyConsentWindow(bool reconsent) : this(reconsent, false)
    {
    }

    public PrivacyConsentWindow(bool reconsent, bool preview)
    {
        InitializeComponent();
        _preview = preview;
        Title = reconsent ? "隐私政策已更新" : "隐私政策与个人信息保护";
        TitleText.Text = Title;
        IntroText.Text = reconsent
            ? "《隐私政策》已更新,请阅读更新后的条款并重新确认。我们只收集提供服务所必需的信息,不会收集通讯录、短信或相册内容。"
            : "使用小统智学前,请阅读并同意隐私政策。我们只收集提供服务所必需的信息,不会收集通讯录、短信或相册内容。";
    }

    /// <summary>
    /// 预览专用:复用真实 XAML/样式并接管关闭流程,点击按钮只关闭窗口、不设置 DialogResult。
    /// </summary>
    public static PrivacyConsentWindow CreatePreview(bool reconsent = false)
        => new(reconsent, true);

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog, and it may only be set on such
    /// a window, so preview mode closes directly instead.
    /// </summary>
    private void OnAgreeClick(object sender, RoutedEventArgs e)
    {
        if (_preview)
        {
            Close();
            return;
        }
        DialogResult = true;
    }

    private void OnDeclineClick(object sender, RoutedEventArgs e)
    {
        // 不同意 = 退出 -> 二次确认防误触。
        var confirm = MessageBox.Show(this,
            "不同意将无法使用本应用,应用将退出。",
            "隐私政策",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Cancel);
        // Cancel is the default button, and choosing Cancel or closing the message box leaves the
        // consent dialog open.
        if (confirm != MessageBoxResult.OK) return;
        if (_preview)
        {
            Close();
            return;
        }
        DialogResult = false;
    }

    private void OnPolicyClick(object sender, RoutedEventArgs e)
    {
        var url = PrivacyPolicyUrl;
        try
        {
            // UseShellExecute lets the system open the address in the default browser; failures
            // are caught and the address is shown so the user can open it by hand.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NordeLix.NordeLixLog.D("privacy: 打开隐私政策失败 " + ex.Message);
            MessageBox.Show(this, "打开隐私政策失败,请手动访问 " + url,
                "隐私政策", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
