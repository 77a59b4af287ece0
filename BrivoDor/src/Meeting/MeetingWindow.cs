/*
 * The window a meeting opens in from the home screen: it looks the meeting up, lets the user set
 * the name, microphone and camera, and joins; the meeting room then replaces it. Under the empty
 * key it is the meeting portal: the signed-in account's meetings, each row joining as a typed
 * number does.
 */
using System.Windows;
using System.Windows.Controls;
using NordeLix;

namespace BrivoDor.Meeting;

public sealed class MeetingWindow : Window
{
    private readonly TextBox _no = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBox _name = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly CheckBox _mic = new() { Content = "入会开启麦克风", Margin = new Thickness(0, 0, 0, 6) };
    private readonly CheckBox _cam = new() { Content = "入会开启摄像头", Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBlock _info = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    private readonly StackPanel _portal = new();
    private readonly Button _join = new() { Content = "加入会议", MinWidth = 96, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };

    public MeetingWindow(string meetingNo, string displayName)
    {
        Title = "视频会议";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _no.Text = MeetingLink.FormatRoomNo(meetingNo);
        _name.Text = displayName.Length > 0 ? displayName : MeetingAccountStore.DisplayName;
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new ScrollViewer { Content = _portal, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(new TextBlock { Text = "会议号" });
        root.Children.Add(_no);
        root.Children.Add(_info);
        root.Children.Add(new TextBlock { Text = "入会名称" });
        root.Children.Add(_name);
        root.Children.Add(_mic);
        root.Children.Add(_cam);
        root.Children.Add(_join);
        Content = root;
        _join.Click += async (_, _) => await JoinAsync();
        Loaded += async (_, _) => await (meetingNo.Trim().Length == 0 ? ShowPortalAsync() : LookUpAsync());
    }

    private string Number => MeetingLink.TryParseMeetingNo(_no.Text, out var no) ? no : "";

    private async Task LookUpAsync()
    {
        if (Number.Length == 0) return;
        try
        {
            var info = await MeetingApi.GetInfoAsync(Number);
            _info.Text = $"{info.Title} · {MeetingPortalMeetings.StatusText(info.Status)}"
                         + (info.HostName.Length > 0 ? " · 主持人 " + info.HostName : "");
        }
        catch (Exception ex)
        {
            _info.Text = "查询会议失败:" + ex.Message;
        }
    }

    /// <summary>Without an account it asks for login first, as the home's meeting entries do.</summary>
    private async Task ShowPortalAsync()
    {
        if (!MeetingAccountStore.IsLoggedIn && new MeetingLoginWindow("", false) { Owner = this }.ShowDialog() != true)
        {
            _info.Text = "登录后可查看会议";
            return;
        }
        try
        {
            var portal = await MeetingApi.GetPortalAsync(MeetingAccountStore.Token);
            foreach (var meeting in portal.Upcoming.Concat(portal.Hosted).Concat(portal.Joined))
            {
                var row = HomeWindow.MeetingRow.FromServer(meeting);
                var button = new Button
                {
                    Content = $"{row.Title} · {row.WhenDay} {row.WhenTime} · {row.ChipText}\n{row.MetaText}",
                    IsEnabled = row.CanOpenMeeting,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 6),
                };
                button.Click += async (_, _) =>
                {
                    _no.Text = row.MeetingNo;
                    await JoinAsync();
                };
                _portal.Children.Add(button);
            }
        }
        catch (Exception ex)
        {
            _info.Text = "加载会议失败:" + ex.Message;
        }
    }

    private async Task JoinAsync()
    {
        var no = Number;
        if (no.Length == 0)
        {
            _info.Text = "会议号应为 9 位数字";
            return;
        }
        _join.IsEnabled = false;
        try
        {
            var join = await MeetingApi.JoinAsync(no, _name.Text.Trim(), MeetingAccountStore.Token);
            NordeLixLog.D($"meeting window: joined no={no} uid={join.Uid}");
            new MeetingRoomWindow(join, MeetingPrefs.VirtualBackgroundId, _mic.IsChecked == true, _cam.IsChecked == true).Show();
            Close();
        }
        catch (Exception ex)
        {
            _info.Text = "入会失败:" + ex.Message;
        }
        finally
        {
            _join.IsEnabled = true;
        }
    }
}
