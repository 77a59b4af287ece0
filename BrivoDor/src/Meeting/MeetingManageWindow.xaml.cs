/*
 * Host controls for one joined meeting; every API call sends the meeting number and token from the
 * MeetingJoin passed in. Each of the three checkboxes sends a single policy field with its new
 * state. They share _busy and flip the box back if the request throws. The mic-policy and reclaim
 * buttons call the API directly and report the outcome in a message box.
 */
using System.Windows;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议管理(主持人)窗口:会议开关 + 全员操作(Mockplus 设计转译)。
/// 录制 / 内置字幕 / 允许多端同时在线开关(实时生效)、全员禁麦、全员开麦、收回主持人。
/// </summary>
public partial class MeetingManageWindow : Window
{
    private readonly MeetingApi.MeetingJoin _join;
    private bool _busy;

    public MeetingManageWindow(MeetingApi.MeetingJoin join, bool recording, bool captions,
        bool allowMultiDevice = true)
    {
        InitializeComponent();
        _join = join;
        RecordingCheck.IsChecked = recording;
        CaptionsCheck.IsChecked = captions;
        MultiDeviceCheck.IsChecked = allowMultiDevice;
        // 按角色策略决定是否可收回主持人。
        ReclaimButton.Visibility = (join.RolePolicy?.CanReclaim ?? false)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnMultiDeviceClick(object sender, RoutedEventArgs e)
    {
        if (_busy) { MultiDeviceCheck.IsChecked = !MultiDeviceCheck.IsChecked; return; }
        _busy = true;
        try
        {
            // Only allowMultiDevice is passed by name, so the other policy fields take the
            // method's default arguments.
            await MeetingApi.SetMediaPolicyAsync(_join.Meeting.MeetingNo, _join.Token,
                allowMultiDevice: MultiDeviceCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "设置失败:" + ex.Message, "会议管理");
            // The click has already toggled the box, so flipping it back restores the state shown
            // before the click.
            MultiDeviceCheck.IsChecked = !MultiDeviceCheck.IsChecked;
        }
        finally { _busy = false; }
    }

    private async void OnRecordingClick(object sender, RoutedEventArgs e)
    {
        if (_busy) { RecordingCheck.IsChecked = !RecordingCheck.IsChecked; return; }
        _busy = true;
        try
        {
            await MeetingApi.SetMediaPolicyAsync(_join.Meeting.MeetingNo, _join.Token,
                recordingEnabled: RecordingCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "设置失败:" + ex.Message, "会议管理");
            RecordingCheck.IsChecked = !RecordingCheck.IsChecked;
        }
        finally { _busy = false; }
    }

    private async void OnCaptionsClick(object sender, RoutedEventArgs e)
    {
        if (_busy) { CaptionsCheck.IsChecked = !CaptionsCheck.IsChecked; return; }
        _busy = true;
        try
        {
            await MeetingApi.SetMediaPolicyAsync(_join.Meeting.MeetingNo, _join.Token,
                builtinCaptionsEnabled: CaptionsCheck.IsChecked == true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "设置失败:" + ex.Message, "会议管理");
            CaptionsCheck.IsChecked = !CaptionsCheck.IsChecked;
        }
        finally { _busy = false; }
    }

    private async void OnMuteAllClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Success and failure are both reported in a message box owned by this window; no
            // local state changes either way.
            await MeetingApi.SetMicPolicyAsync(_join.Meeting.MeetingNo, _join.Token,
                mode: "mute_all");
            MessageBox.Show(this, "已全员禁麦;在成员列表点名可开麦。", "会议管理");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "操作失败:" + ex.Message, "会议管理");
        }
    }

    private async void OnOpenAllClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await MeetingApi.SetMicPolicyAsync(_join.Meeting.MeetingNo, _join.Token,
                mode: "open_all");
            MessageBox.Show(this, "已恢复全员开麦。", "会议管理");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "操作失败:" + ex.Message, "会议管理");
        }
    }

    private async void OnReclaimClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await MeetingApi.MemberActionAsync(_join.Meeting.MeetingNo, _join.Token, "reclaim_creator");
            MessageBox.Show(this, "已收回主持人身份。", "会议管理");
            // The window closes only after a successful reclaim; on failure it stays open and the
            // error is shown.
            Close();
        }
        catch (Exception ex) { MessageBox.Show(this, "操作失败:" + ex.Message, "会议管理"); }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
