/*
 * Runs the in-room side of the meeting window: the "more" menu, the leave and end dialogs, the
 * teardown that ends the session, the ended overlay, the per-tick clock and end reminders, and the
 * poor-network banner. The leave dialogs, the end call, auto-end and any "ended" answer from the
 * server all lead to CloseWith. CloseWith sets _leaving, disposes the engine and shows the overlay
 * built in InitializeComponent. OnTick runs repeatedly. It reads a server-corrected clock,
 * compares it with _endAt, and spaces out background API calls using Environment.TickCount64
 * stamps. _endAt and its notified, prompted and declined markers make sure each end time is
 * announced once. _connectionLost and a null engine stop the background calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FlyleafLib;
using FlyleafLib.Controls.WPF;
using LiveKit.Proto;
using LivekitRtc;
using NordeLix;
using BrivoDor.UI;

namespace BrivoDor.Meeting;

/// <summary>会议室窗口:舞台窗格 + 可切换的侧栏。</summary>
public partial class MeetingRoomWindow : Window
{
    /// <summary>更多菜单:成员/举手/摄像头/弹幕/字幕/虚拟背景/转写/管理/邀请/改名。</summary>
    private void ShowMoreMenu(FrameworkElement anchor)
    {
        // A new menu is built on every call, so labels such as hand raise, bullet comments and
        // subtitles show the state at the moment it opens.
        var menu = new ContextMenu();
        // The popup's window handle only exists once the menu has opened, so capture exclusion is
        // done here. Any failure is swallowed so the menu still shows.
        menu.Opened += (_, _) =>
        {
            if (!LocalShareCaptured) return;
            // 本端共享画面时,菜单本身也要排除出截图。
            try { if (System.Windows.PresentationSource.FromVisual(menu) is System.Windows.Interop.HwndSource s && s.Handle != IntPtr.Zero) Win32.TryExcludeFromCapture(s.Handle); }
            catch { }
        };
        // When the menu is anchored on the share bar, members, transcript and management open as a
        // panel toggle or a floating dialog instead of in the main window's side panel.
        bool fromShareBar = ReferenceEquals(anchor, _shareBar);
        menu.Items.Add(MenuItem("成员", () =>
        {
            if (fromShareBar) ToggleMeetingPanel(UI.PanelTab.Members);
            else
            {
                ActivateRoom();
                OpenMembersPanel();
            }
        }));
        menu.Items.Add(MenuItem(_handRaised ? "取消举手" : "举手", () => _ = ToggleHandAsync()));
        // A null engine also gives a result other than true, so it shows the same toast as a
        // device with no other camera.
        if (_camOn) menu.Items.Add(MenuItem("切换摄像头", () =>
        {
            if (_engine?.CycleCamera() != true) Toast("当前设备没有可切换的摄像头");
        }));
        menu.Items.Add(MenuItem(_danmakuOn ? "关闭弹幕" : "开启弹幕", () =>
        {
            // The new value is saved to prefs. Turning bullet comments off also clears the ones
            // already on both overlays. UpdateShareDanmaku runs in both directions.
            _danmakuOn = !_danmakuOn;
            MeetingPrefs.SetDanmaku(_danmakuOn);
            if (!_danmakuOn)
            {
                _liveOverlay?.ClearDanmaku();
                _shareDanmaku?.ClearDanmaku();
            }
            UpdateShareDanmaku();
        }));
        // The meeting-level caption flag wins over the local preference. While it is off, the item
        // stays clickable but only shows a toast and changes nothing.
        menu.Items.Add(MenuItem(!_captions ? "字幕(会议已关闭)" : _subtitlesOn ? "关闭字幕" : "开启字幕", () =>
        {
            if (!_captions)
            {
                Toast("会议已关闭实时字幕");
                return;
            }
            _subtitlesOn = !_subtitlesOn;
            MeetingPrefs.SetSubtitles(_subtitlesOn);
            if (!_subtitlesOn) _liveOverlay?.HideSubtitle();
        }));
        // 虚拟背景:本地偏好,同时应用到引擎。
        var bg = new MenuItem { Header = "虚拟背景" };
        // Each preset gets its own item. A click stores the id in the field and in prefs, then
        // applies it to the engine if one exists.
        foreach (var (id, label) in VirtualBackgroundPrefs.Presets)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) =>
            {
                _virtualBg = id;
                MeetingPrefs.SetVirtualBackground(id);
                _engine?.SetVirtualBackground(id);
            };
            bg.Items.Add(item);
        }
        menu.Items.Add(bg);
        menu.Items.Add(MenuItem("转写", () =>
        {
            if (fromShareBar)
            {
                ToggleMeetingPanel(UI.PanelTab.Transcript);
                return;
            }
            // Tab 1 is the transcript; OpenMembersPanel uses tab 0 for members. The messages
            // handler is used first to open the panel when it is closed.
            if (!_panelOpen) OnMessagesClick(this, new RoutedEventArgs());
            ShowPanelTab(1);
        }));
        // Only managers get this item. The window receives the current recording, caption and
        // multi-device flags as they are when clicked.
        if (IsManager)
            menu.Items.Add(MenuItem("会议管理", () =>
            {
                var w = new MeetingManageWindow(_join, _recording, _captions, _allowMultiDevice);
                if (fromShareBar)
                {
                    // From the share bar the window is shown as a floating dialog. Otherwise it is
                    // modal, owned by this window, and blocks until closed.
                    ShowFloatingDialog(w);
                    return;
                }
                w.Owner = this;
                w.ShowDialog();
            }));
        menu.Items.Add(MenuItem("邀请", () => OnInviteClick(this, new RoutedEventArgs())));
        menu.Items.Add(MenuItem("修改我的名字", () =>
        {
            if (fromShareBar) PromptRenameSelf(floating: true);
            else PromptRenameSelf(floating: false);
        }));
        // 管理员临时顶替主持人后,准主持人可随时收回身份(meeting API reclaim_creator)。
        if (_rolePolicy?.CanReclaim == true)
            menu.Items.Add(MenuItem("收回主持人身份", () =>
                _ = MeetingApi.MemberActionAsync(_join.Meeting.MeetingNo, _join.Token, "reclaim_creator")));
        // The menu opens above its anchor button.
        menu.PlacementTarget = anchor;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen = true;
    }

    private void OnEndClick(object sender, RoutedEventArgs e) => ShowManagerLeaveDialog();

    /// <summary>
    /// If a leave dialog is already visible, the call returns, so a second click does not stack
    /// dialogs. The choice starts as Cancel, so closing the dialog without picking a button counts
    /// as cancel.
    /// </summary>
    private void ShowManagerLeaveDialog()
    {
        if (_leaveDialog is { IsVisible: true }) return;
        var dialog = new LeaveChoiceDialogWindow();
        dialog.SetContent("离开或结束会议?",
            IsCreator
                ? "自己离开:会议继续,有管理员时最早的管理员将成为主持人;全部结束:所有参会人立即退出,会议不能再加入。"
                : "自己离开:会议继续,其他参会人留在会议中;全部结束:所有参会人立即退出,会议不能再加入。",
            false,
            ("取消", LeaveChoiceDialogWindow.Choice.Cancel),
            ("自己离开", LeaveChoiceDialogWindow.Choice.Away),
            ("全部结束", LeaveChoiceDialogWindow.Choice.End));
        var choice = LeaveChoiceDialogWindow.Choice.Cancel;
        dialog.ChoiceMade += c => choice = c;
        _leaveDialog = dialog;
        ExcludeDialogFromCapture(dialog);
        dialog.ShowOver(ShareDialogHost());
        // The Closed handler clears _leaveDialog only if it still points to this dialog, so a
        // newer dialog's reference is kept.
        dialog.Closed += async (_, _) =>
        {
            if (ReferenceEquals(_leaveDialog, dialog)) _leaveDialog = null;
            dialog.Detach();
            switch (choice)
            {
                case LeaveChoiceDialogWindow.Choice.Cancel:
                    break;
                case LeaveChoiceDialogWindow.Choice.End:
                    await EndMeetingAsync();
                    break;
                // "Away" falls through here. The creator first calls leave_keep so the meeting
                // keeps going without them. A failure is ignored, so the local leave still
                // happens.
                default:
                    if (IsCreator)
                    {
                        try
                        {
                            await MeetingApi.MemberActionAsync(_join.Meeting.MeetingNo, _join.Token, "leave_keep");
                        }
                        catch
                        {
                        }
                    }
                    CloseWith("你已离开会议");
                    break;
            }
        };
    }

    /// <summary>
    /// This uses the account token, not the join token. On failure the window stays in the meeting
    /// and the error text is shown as a toast.
    /// </summary>
    private async Task EndMeetingAsync()
    {
        try
        {
            await MeetingApi.EndMeetingAsync(_join.Meeting.MeetingNo, MeetingAccountStore.Token);
            CloseWith("会议已结束");
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportError("other", "结束会议失败", ex, "meeting");
            Toast("结束会议失败:" + ex.Message);
        }
    }

    /// <summary>
    /// Managers get the three-choice dialog with "end for everyone"; other users only get cancel or
    /// leave.
    /// </summary>
    private void OnLeaveClick(object sender, RoutedEventArgs e)
    {
        if (IsManager)
        {
            ShowManagerLeaveDialog();
            return;
        }
        ShowLeaveDialog();
    }

    /// <summary>
    /// The side column is widened from 0 to 336 only when the panel is closed, so calling this
    /// again just switches to the members tab.
    /// </summary>
    private void OpenMembersPanel()
    {
        if (!_panelOpen)
        {
            _panelOpen = true;
            SidePanel.Visibility = Visibility.Visible;
            SideColumn.Width = new GridLength(336);
        }
        ShowPanelTab(0);
        UpdateControls();
    }

    /// <summary>
    /// Same single-dialog guard and Cancel default as the manager dialog, but only "Away" acts, and
    /// no server call is made before closing.
    /// </summary>
    private void ShowLeaveDialog()
    {
        if (_leaveDialog is { IsVisible: true }) return;
        var leaveDialog = new LeaveChoiceDialogWindow();
        leaveDialog.SetContent("离开会议?", "离开后可以用原链接重新加入。", false,
            ("取消", LeaveChoiceDialogWindow.Choice.Cancel),
            ("离开会议", LeaveChoiceDialogWindow.Choice.Away));
        LeaveChoiceDialogWindow.Choice leaveChoice = LeaveChoiceDialogWindow.Choice.Cancel;
        leaveDialog.ChoiceMade += c => leaveChoice = c;
        _leaveDialog = leaveDialog;
        ExcludeDialogFromCapture(leaveDialog);
        leaveDialog.ShowOver(ShareDialogHost());
        leaveDialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_leaveDialog, leaveDialog)) _leaveDialog = null;
            leaveDialog.Detach();
            if (leaveChoice == LeaveChoiceDialogWindow.Choice.Away) CloseWith("你已离开会议");
        };
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => OnLeaveClick(sender, e);

    /// <summary>
    /// _leaving makes this run once; later calls, such as a tick's auto-end, return at once. Timers
    /// stop first. When video demand is supported, an empty set is reported. Each child window and
    /// the engine are closed in their own try, so one failure does not skip the rest. Setting
    /// _engine to null makes OnTick's engine block and the API helpers do nothing.
    /// </summary>
    private void CloseWith(string text)
    {
        if (_leaving) return;
        RestoreAfterShare();
        _leaving = true;
        _ticker.Stop();
        _rosterTimer?.Stop();
        if (_capabilities.VideoDemand) _ = MeetingApi.ReportVisibilityAsync(_join.Meeting.MeetingNo, _join.Token, new List<string>(), false, false, true);
        UninstallAnnotationOverlay();
        CloseNetworkWarningWindow();
        // 关闭仍打开的结束提醒与离开对话框。
        try { _endDialog?.Close(); } catch { }
        try { _leaveDialog?.Close(); } catch { }
        _activeScreenIdentity = "";
        try { _liveOverlay?.Close(); } catch { }
        try { _shareDanmaku?.Close(); } catch { }
        try { _meetingChatWindow?.Close(); } catch { }
        _meetingChatWindow = null;
        try { _videoDock?.Close(); } catch { }
        try { _remoteShareBar?.Close(); } catch { }
        // Screen sharing is stopped before the engine is disposed.
        try { _engine?.StopScreenShare(); } catch { }
        try { _engine?.Dispose(); } catch { }
        _engine = null;
        CrashReporter.ClearRoom();
        ShowEndedOverlay(text);
    }

    private void ShowEndedOverlay(string text)
    {
        // The title is chosen by whether the text contains "离开". For example, "你已离开会议" gives the
        // left title and "会议已结束" gives the ended title.
        EndedTitle.Text = text.Contains("离开") ? "已离开会议" : "会议已结束";
        EndedText.Text = text;
        Stage.ShowEndedState();
        SidePanel.Visibility = Visibility.Collapsed;
        EndedOverlay.Visibility = Visibility.Visible;
        // Focus and activation are only tried once the window is loaded; before that, only the
        // overlay content is set.
        if (IsLoaded)
        {
            EndedBackButton.Focus();
            Activate();
        }
    }

    private void OnEndedBackClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// If the join data has no replay URL, the meeting info is fetched again and used only if it
    /// has one. A failed fetch is logged and the original data is kept. An empty URL makes the
    /// click do nothing.
    /// </summary>
    private async void OnEndedReplayClick(object sender, RoutedEventArgs e)
    {
        var meeting = _join.Meeting;
        if (string.IsNullOrWhiteSpace(meeting.ReplayUrl))
        {
            try
            {
                var info = await MeetingApi.GetInfoAsync(meeting.MeetingNo);
                if (!string.IsNullOrWhiteSpace(info.ReplayUrl)) meeting = info;
            }
            catch (Exception ex)
            {
                NordeLixLog.D($"ended replay: 补拉会议信息失败 {ex.Message}");
            }
        }
        var url = MeetingApi.ReplayUrl(meeting);
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // Shell execute hands the URL to the system's default handler. If that fails, it is
            // logged and a warning box is shown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"ended replay: 打开浏览器失败 {ex.Message}");
            MessageBox.Show(this, "打开回放失败:" + ex.Message, "quarelor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The link is marked lost only if the room is not already leaving. The window stays open with
    /// a red status, and a server check decides whether the meeting really ended.
    /// </summary>
    private void OnConnectionLost()
    {
        if (_leaving) return;
        _connectionLost = true;     // 停掉视频需求/巡检等对 engine 的后台写入
        _network.Reset();           // 断连期间的各写入点都会 return;残留计数不该续命警告
        ApplyNetworkWarningUi(false);
        StopSpeakingVisuals();
        ConnectionText.Text = "连接已断开";
        // 新建画刷,避免修改可能被其他控件共享的画刷。
        ConnectionText.Foreground = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xDE, 0x5A, 0x4B));
        Toast("连接已断开,请重新入会");
        // 断开不代表会议一定结束,补拉一次状态确认。
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await MeetingApi.GetInfoAsync(_join.Meeting.MeetingNo);
                if (info.Status is "ended" or "cancelled")
                    Dispatcher.BeginInvoke(new Action(() => CloseWith("会议已结束")));
                else
                    ErrorReporter.ReportErrorText("network", "connection lost",
                        "会议连接意外断开(会议仍在进行)", "meeting",
                        new() { ["roomId"] = _join.Meeting.MeetingNo, ["status"] = info.Status });
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportError("network", "会议连接断开且无法确认会议状态", ex, "meeting", new()
                { ["roomId"] = _join.Meeting.MeetingNo });
            }
        });
    }

    /// <summary>
    /// If the engine already rates the local link as poor when it is handed over, one poor sample
    /// is fed to the tracker right away.
    /// </summary>
    private void SeedNetworkQuality(MeetingLiveKitEngine engine)
    {
        if (engine.LocalNetworkQuality == ConnectionQuality.QualityPoor)
            _network.OnQuality(true, System.Environment.TickCount64);
    }

    /// <summary>
    /// OnTick calls this every tick. When the value has not changed, it only re-places a visible
    /// banner. The window update and the log line happen only on a change.
    /// </summary>
    private void ApplyNetworkWarningUi(bool visible)
    {
        if (_networkWarningWanted == visible)
        {
            if (visible) PositionNetworkWarningWindow();
            return;
        }
        _networkWarningWanted = visible;
        UpdateNetworkWarningOverlay();
        NordeLixLog.D($"network: 会议本端网络不佳提示{(visible ? "显示" : "收起")}");
    }

    private void UpdateNetworkWarningOverlay()
    {
        // The banner is hidden whenever it is not wanted, the room is leaving, or the window is
        // not loaded, not visible or minimized.
        if (!_networkWarningWanted || _leaving || !IsLoaded || !IsVisible || WindowState == WindowState.Minimized)
        {
            _networkWarningWindow?.HideOverlay();
            return;
        }

        EnsureNetworkWarningWindow();
        var window = _networkWarningWindow;
        if (window == null) return;
        // 叠加层挂在舞台区域顶部居中。
        PositionNetworkWarningWindow();
        if (!window.IsVisible) window.Show();
        PositionNetworkWarningWindow();
    }

    /// <summary>
    /// The banner window is created once and owned by this window. A change in its content width
    /// re-centers it.
    /// </summary>
    private void EnsureNetworkWarningWindow()
    {
        if (_networkWarningWindow != null) return;
        var window = new NetworkWarningWindow { Owner = this };
        window.ContentWidthChanged += PositionNetworkWarningWindow;
        _networkWarningWindow = window;
        window.ReMeasure();
    }

    /// <summary>
    /// PointToScreen returns device pixels, so they are divided by the device scale to get DIPs; a
    /// zero scale falls back to 1. Example: at 1.5 scale with the stage at 300 px, x is 200 DIP.
    /// With an 800-wide stage and a 200-wide banner, x becomes 200 + 300 = 500, and y is 8 below
    /// the stage top.
    /// </summary>
    private void PositionNetworkWarningWindow()
    {
        var window = _networkWarningWindow;
        if (window == null || !window.IsVisible) return;
        if (!IsVisible || WindowState == WindowState.Minimized || StageRoot.ActualWidth <= 0 ||
            StageRoot.ActualHeight <= 0)
        {
            window.HideOverlay();
            return;
        }

        var origin = StageRoot.PointToScreen(new System.Windows.Point(0, 0));
        var matrix = System.Windows.PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice
                     ?? System.Windows.Media.Matrix.Identity;
        var dpiX = matrix.M11 > 0.0001 ? matrix.M11 : 1.0;
        var dpiY = matrix.M22 > 0.0001 ? matrix.M22 : 1.0;
        window.PositionDip(
            origin.X / dpiX + (StageRoot.ActualWidth - window.Width) / 2,
            origin.Y / dpiY + 8);
    }

    /// <summary>
    /// The flag is cleared and the field set to null, so a later EnsureNetworkWarningWindow would
    /// build a new window.
    /// </summary>
    private void CloseNetworkWarningWindow()
    {
        _networkWarningWanted = false;
        if (_networkWarningWindow is { } window)
        {
            try { window.Close(); } catch { }
        }
        _networkWarningWindow = null;
    }
    // -- runtime ------------------------------------------------------------

    private long NowMs() =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _serverOffsetMs;

    private long NowSeconds() => NowMs() / 1000;

    /// <summary>
    /// Example: with _endAt 500 s away, remaining is 500, which is at most 600, so the timer shows
    /// "08:20" remaining. A one-time toast covers 180 &lt; remaining ≤ 600. The reminder dialog
    /// covers remaining ≤ 180. Auto-end closes the room once remaining reaches 0.
    /// </summary>
    private void OnTick()
    {
        var tick = Environment.TickCount64;
        var userNetworkBad = _network.Tick(tick);
        ApplyNetworkWarningUi(userNetworkBad);
        var now = NowSeconds();
        var elapsed = _startedAt > 0 ? Math.Max(0L, now - _startedAt) : 0;
        var remaining = _endAt > 0 ? _endAt - now : -1L;
        TimerText.Text = Clock(elapsed) + (_endAt > 0 && remaining <= 600
            ? (remaining <= 0 ? " · 已到时间" : " · 剩余 " + Clock(remaining))
            : "");
        // _endNotifiedFor limits the toast to once per end time; an extension changes _endAt and
        // allows it again.
        if (_endAt > 0 && remaining <= 600 && remaining > 180 && _endNotifiedFor != _endAt)
        {
            _endNotifiedFor = _endAt;
            Toast(IsManager
                ? "会议将在 " + Clock(remaining) + " 后结束，结束前 3 分钟可延时"
                : "会议将在 " + Clock(remaining) + " 后结束");
        }
        // 结束提醒:会议进入最后 3 分钟(管理员可延时 10/20 分钟)。点稍后会记住该结束时间,
        // 同一结束时间不再重弹;延时后结束时间变化,照常提醒。
        if (_endAt > 0 && remaining <= 180 && !_endDialogOpen
            && _endPromptedFor != _endAt && _endDeclinedFor != _endAt
            && !(_autoEnd && remaining <= 0))
        {
            _endPromptedFor = _endAt;
            ShowEndReminder(remaining);
        }
        // 开启"到点直接结束"时到期即结束
        if (_autoEnd && _endAt > 0 && remaining <= 0 && !_leaving) CloseWith("会议已结束");
        // Gaps are measured with TickCount64: visibility every 4 s, video policy every 5 s only
        // while the camera is on, bots every 60 s. The alive check runs every 30 s once remaining
        // is at most 630, which is 30 s before the toast window. It still runs while the
        // connection is lost.
        if (_engine != null)
        {
            if (!_connectionLost)   // 连接已断开时不再做后台需求上报
            {
                if (tick - _lastDemandAtMs >= 4000)
                {
                    _lastDemandAtMs = tick;
                    _ = ReportVisibilityAsync();
                }
                if (tick - _lastPolicyAtMs >= 5000 && _camOn)
                {
                    _lastPolicyAtMs = tick;
                    _ = PollVideoPolicyAsync();
                }
                if (tick - _lastBotEnsureAtMs >= 60000)
                {
                    _lastBotEnsureAtMs = tick;
                    _ = EnsureBotsAsync();
                }
            }
            if (tick - _lastInfoCheckAtMs >= 30000 && _endAt > 0 && remaining <= 630)
            {
                _lastInfoCheckAtMs = tick;
                _ = CheckMeetingAliveAsync();
            }
        }
    }

    /// <summary>
    /// When class end reminders are off, nothing is shown. The caller has already set
    /// _endPromptedFor, so this end time is not prompted again.
    /// </summary>
    private void ShowEndReminder(long remaining)
    {
        if (!_capabilities.ClassEndReminder)
        {
            return;
        }
        _endDialogOpen = true;
        var dialog = new ClassEndDialogWindow();
        _endDialog = dialog;
        dialog.SetTitleText(remaining <= 0 ? "已到预定结束时间" : "会议即将结束");
        if (IsManager)
        {
            dialog.SetSecondaryExtendVisible(true);
            dialog.SetBodyText(remaining <= 0
                ? "可以延时 10 或 20 分钟继续。"
                : "会议将在 " + Clock(remaining) + " 后结束。延时 10 或 20 分钟后结束时间顺延。");
            // The hint and the second action flag change once _endAt reaches a known _maxEndAt;
            // with no max known, extending stays enabled.
            dialog.SetHintText(_maxEndAt > 0 && _endAt >= _maxEndAt
                ? "已到延时上限"
                : "延时 10 或 20 分钟后结束时间顺延");
            dialog.SetActionEnabled(true, _maxEndAt <= 0 || _endAt < _maxEndAt);
            dialog.ExtendRequested += () => _ = Extend(10);
            dialog.Extend20Requested += () => _ = Extend(20);
        }
        else
        {
            dialog.SetNoticeMode();
            dialog.SetBodyText(remaining <= 0
                ? "已到预定结束时间。延时需由主持人或管理员操作。"
                : "会议将在 " + Clock(remaining) + " 后结束。延时需由主持人或管理员操作。");
            dialog.SetHintText(_autoEnd ? "到点后会议将自动结束。" : "到点后请联系主持人或管理员处理。");
        }
        // "Later" records the current end time, and OnTick checks it, so the dialog does not
        // return until the end time changes.
        dialog.LaterRequested += () => _endDeclinedFor = _endAt;
        dialog.Closed += (_, _) =>
        {
            _endDialogOpen = false;
        };
        ExcludeDialogFromCapture(dialog);
        dialog.ShowOver(ShareDialogHost());
    }

    /// <summary>Reports the visible video set; the full report is ReportVisibilityCoreAsync.</summary>
    private Task ReportVisibilityAsync() => ReportVisibilityCoreAsync();

    private async Task PollVideoPolicyAsync()
    {
        if (_engine == null || !_demandSupported) return;
        if (!_capabilities.VideoDemand)
        {
            return;
        }
        var result = await MeetingApi.GetVideoPolicyAsync(_join.Meeting.MeetingNo, _join.Token);
        if (result.Ended) { CloseWith("会议已结束"); return; }
        if (result.Unsupported) { _demandSupported = false; return; }
        ApplyVideoPolicy(result.Policy);
    }

    /// <summary>
    /// The two ensure calls run one after the other. Each flag is updated only when its call
    /// returns a value, so a null keeps the last known state.
    /// </summary>
    private async Task EnsureBotsAsync()
    {
        if (_engine == null) return;
        var rec = await MeetingApi.RecordingEnsureAsync(_join.Meeting.MeetingNo, _join.Token);
        if (rec is { } r) _recording = r;
        var cap = await MeetingApi.AsrEnsureAsync(_join.Meeting.MeetingNo, _join.Token);
        if (cap is { } c) _captions = c;
    }

    /// <summary>
    /// Example: server time 1000 s and local 998000 ms give an offset of +2000 ms. A later EndAt
    /// than a known _endAt counts as an extension: it resets all three markers and shows the new
    /// local HH:mm. Other positive values, including a first value or an earlier one, are adopted
    /// silently.
    /// </summary>
    private async Task CheckMeetingAliveAsync()
    {
        try
        {
            var info = await MeetingApi.GetInfoAsync(_join.Meeting.MeetingNo);
            if (info.Status is "ended" or "cancelled") { CloseWith("会议已结束"); return; }
            if (info.ServerTime > 0)
                _serverOffsetMs = info.ServerTime * 1000 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (info.MaxEndAt > 0)
                _maxEndAt = info.MaxEndAt;
            if (info.EndAt > _endAt && _endAt > 0)
            {
                _endAt = info.EndAt;
                // 终点变了:3 分钟提醒重新计时(新终点可能仍处于提醒区间)
                _endNotifiedFor = _endPromptedFor = _endDeclinedFor = 0;
                Toast("会议已延时，新的结束时间 " + EndClock(info.EndAt));
            }
            else if (info.EndAt > 0) _endAt = info.EndAt;
        }
        catch
        {
            // 忽略，下一轮再检查
        }
    }

    /// <summary>
    /// Each call replaces the text and starts a new 4.2 s timer. The old timer is stopped first so
    /// it cannot hide the newer toast early.
    /// </summary>
    private void Toast(string text)
    {
        _toastText = text;
        ToastText.Text = text;
        ToastBar.Visibility = Visibility.Visible;
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4200) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer?.Stop();
            ToastBar.Visibility = Visibility.Collapsed;
        };
        _toastTimer.Start();
        NordeLixLog.D("meeting room: " + text);
    }

    /// <summary>
    /// Negative input counts as 0. Example: 3725 gives "01:02:05" and 125 gives "02:05"; hours
    /// appear only when above zero.
    /// </summary>
    private static string Clock(long seconds)
    {
        var s = Math.Max(0, seconds);
        var h = s / 3600;
        var m = (s % 3600) / 60;
        var ss = s % 60;
        return h > 0 ? $"{h:00}:{m:00}:{ss:00}" : $"{m:00}:{ss:00}";
    }

    /// <summary>预约/实际结束时间戳 → 本地时间 HH:mm(0 → --:--)。</summary>
    private static string EndClock(long epochSeconds)
    {
        if (epochSeconds <= 0) return "--:--";
        return DateTimeOffset.FromUnixTimeSeconds(epochSeconds).ToLocalTime().ToString("HH:mm");
    }

    /// <summary>
    /// A missing key or an unsupported kind gives "". A number is returned as its raw JSON text, so
    /// 42 gives "42".
    /// </summary>
    private static string ValueText(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => "",
        };
    }

    /// <summary>
    /// Accepts a JSON integer or a numeric string, so "15" gives 15. A fraction such as 1.5, a
    /// missing key or any other kind gives 0.
    /// </summary>
    private static long ValueLong(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var i)) return i;
        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed)) return parsed;
        return 0;
    }

    /// <summary>
    /// The cast truncates, so values outside the int range wrap instead of failing.
    /// </summary>
    private static int ValueInt(JsonElement root, string name) => (int)ValueLong(root, name);

    /// <summary>
    /// Numbers are true when not zero. Strings must parse as a bool, so "true" is true and "1" is
    /// false.
    /// </summary>
    private static bool ValueBool(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) return false;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var i) && i != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var b) && b,
            _ => false,
        };
    }

    // -- layout -------------------------------------------------------------

    internal UI.RoomTopBar TopBar;
    /// <summary>
    /// Starts at width 0, which keeps the side panel hidden until OpenMembersPanel widens it.
    /// </summary>
    internal ColumnDefinition SideColumn;
    internal UI.RoomStage Stage;
    internal UI.RoomSidePanel SidePanel;
    internal Grid EndedOverlay;
    internal Border EndedCard;
    internal TextBlock EndedTitle;
    internal TextBlock EndedText;
    internal Button EndedReplayButton;
    internal Button EndedBackButton;
    /// <summary>
    /// Set on the first InitializeComponent call so a second call does not attach handlers or build
    /// the tree twice.
    /// </summary>
    private bool _contentLoaded;

    /// <summary>
    /// Builds the visual tree in code. Row 0 holds the top bar, and row 1 holds the stage plus the
    /// side column. The ended overlay spans both rows and is added last, so it draws over
    /// everything. A semi-transparent black backdrop holds the centered card with the replay and
    /// back buttons.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;

        Loaded += OnLoaded;
        Closing += OnClosing;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        TopBar = new UI.RoomTopBar();
        Grid.SetRow(TopBar, 0);
        root.Children.Add(TopBar);

        var body = new Grid();
        Grid.SetRow(body, 1);
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        SideColumn = new ColumnDefinition { Width = new GridLength(0) };
        body.ColumnDefinitions.Add(SideColumn);

        Stage = new UI.RoomStage();
        Grid.SetColumn(Stage, 0);
        body.Children.Add(Stage);

        SidePanel = new UI.RoomSidePanel { Visibility = Visibility.Collapsed };
        Grid.SetColumn(SidePanel, 1);
        body.Children.Add(SidePanel);
        root.Children.Add(body);

        EndedTitle = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        EndedText = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        EndedReplayButton = new Button { Content = "查看回放", MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
        EndedReplayButton.Click += OnEndedReplayClick;
        EndedBackButton = new Button { Content = "返回", MinWidth = 96 };
        EndedBackButton.Click += OnEndedBackClick;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0),
        };
        buttons.Children.Add(EndedReplayButton);
        buttons.Children.Add(EndedBackButton);

        var cardContent = new StackPanel();
        cardContent.Children.Add(EndedTitle);
        cardContent.Children.Add(EndedText);
        cardContent.Children.Add(buttons);

        EndedCard = new Border
        {
            Padding = new Thickness(32, 24, 32, 24),
            CornerRadius = new CornerRadius(8),
            Background = System.Windows.Media.Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = cardContent,
        };

        EndedOverlay = new Grid
        {
            Visibility = Visibility.Collapsed,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xCC, 0, 0, 0)),
        };
        Grid.SetRowSpan(EndedOverlay, 2);
        EndedOverlay.Children.Add(EndedCard);
        root.Children.Add(EndedOverlay);

        Content = root;
    }
}
