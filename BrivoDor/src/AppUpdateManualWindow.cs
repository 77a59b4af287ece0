/*
 * The update windows. AppUpdateManualWindow checks on demand (from settings) and offers the
 * download; a forced update found there is handed back through ForceHandoffPayload. The same
 * window in forced mode is what PresentForceUpdate shows: it cannot be dismissed, and closing it
 * without installing ends the application. OnHomeLoaded runs the check once the home screen is up.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using NordeLix;

namespace BrivoDor;

public static partial class AppUpdate
{
    public static async void OnHomeLoaded(Window home)
    {
        if (LaunchArgs.SkipUpdateCheck)
        {
            MarkCheckCompleted();
            return;
        }
        try
        {
            var payload = await CheckAsync();
            MarkCheckCompleted();
            if (payload.Force && payload.HasUpdate) PresentForceUpdate(payload);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("app-update: 检查失败 " + ex.Message);
            MarkCheckCompleted();
        }
    }

    public static void PresentForceUpdate(AppUpdatePayload payload)
    {
        var window = new AppUpdateManualWindow(payload);
        window.ShowDialog();
        if (!window.Installing) Application.Current?.Shutdown();
    }
}

public sealed class AppUpdateManualWindow : Window
{
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    private readonly ProgressBar _progress = new() { Height = 6, Maximum = 1, Visibility = Visibility.Collapsed };
    private readonly Button _action = new() { MinWidth = 96, Margin = new Thickness(0, 12, 8, 0), Visibility = Visibility.Collapsed };
    private readonly Button _close = new() { MinWidth = 72, Margin = new Thickness(0, 12, 0, 0), Content = "关闭" };
    private readonly AppUpdatePayload? _forced;
    private AppUpdatePayload? _payload;

    /// <summary>Set when the manual check found a forced update; the caller presents it.</summary>
    public AppUpdatePayload? ForceHandoffPayload { get; private set; }

    /// <summary>True once the installer was started.</summary>
    public bool Installing { get; private set; }

    public AppUpdateManualWindow() : this(null) { }

    public AppUpdateManualWindow(AppUpdatePayload? forced)
    {
        _forced = forced;
        Title = forced != null ? "客户端需要更新" : "检查更新";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_action);
        buttons.Children.Add(_close);
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(_status);
        root.Children.Add(_progress);
        root.Children.Add(buttons);
        Content = root;
        _action.Click += async (_, _) => await RunActionAsync();
        _close.Click += (_, _) => Close();
        Loaded += async (_, _) =>
        {
            if (_forced != null) Show(_forced);
            else await CheckAsync();
        };
    }

    private async Task CheckAsync()
    {
        _status.Text = "正在检查更新…";
        try
        {
            var payload = await AppUpdate.CheckAsync();
            if (payload.Force && payload.HasUpdate)
            {
                ForceHandoffPayload = payload;
                Close();
                return;
            }
            Show(payload);
        }
        catch (Exception ex)
        {
            _status.Text = "检查更新失败:" + ex.Message;
        }
    }

    private void Show(AppUpdatePayload payload)
    {
        _payload = payload;
        var action = AppUpdate.Decide(payload, AppUpdate.Snapshot?.Phase ?? AppUpdatePhase.Idle);
        if (action == AppUpdateAction.None)
        {
            _status.Text = $"已是最新版本({KeyCenter.AppVersion})";
            return;
        }
        var notes = string.IsNullOrWhiteSpace(payload.ReleaseNotes) ? "" : "\n\n" + payload.ReleaseNotes.Trim();
        var blocked = payload.InAppUpdateBlocked && payload.BlockedNotice.Length > 0 ? "\n\n" + payload.BlockedNotice : "";
        _status.Text = $"发现新版本 {payload.LatestVersion}(当前 {payload.CurrentVersion}){notes}{blocked}";
        _action.Content = action is AppUpdateAction.ForceManual or AppUpdateAction.OptionalManual ? "打开下载页"
            : action is AppUpdateAction.ForceReady or AppUpdateAction.OptionalReady ? "立即安装" : "下载并安装";
        _action.Visibility = Visibility.Visible;
        if (payload.Force) _close.Content = "退出";
    }

    private async Task RunActionAsync()
    {
        if (_payload is not { } payload) return;
        var action = AppUpdate.Decide(payload, AppUpdate.Snapshot?.Phase ?? AppUpdatePhase.Idle);
        if (action is AppUpdateAction.ForceManual or AppUpdateAction.OptionalManual)
        {
            Process.Start(new ProcessStartInfo(payload.DownloadUrl) { UseShellExecute = true });
            return;
        }
        string? path = AppUpdate.Snapshot?.PackagePath;
        if (action is AppUpdateAction.ForceDownload or AppUpdateAction.OptionalDownload)
        {
            _action.IsEnabled = false;
            _progress.Visibility = Visibility.Visible;
            var result = await AppUpdate.DownloadAsync(payload, Path.Combine(Path.GetTempPath(), "NordeLixUpdate"),
                new Progress<AppUpdateProgress>(p => _progress.Value = p.Fraction));
            _action.IsEnabled = true;
            if (!result.Ok)
            {
                _status.Text = result.Error ?? "更新包下载失败";
                return;
            }
            path = result.FilePath;
        }
        if (string.IsNullOrEmpty(path)) return;
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        Installing = true;
        Application.Current?.Shutdown();
    }
}
