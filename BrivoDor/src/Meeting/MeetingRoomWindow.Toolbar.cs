/*
 * Drives the meeting room's toolbar, share flow and side panels from local state fields, the media
 * engine and the meeting API. Click handlers change fields such as mic, camera, hand or sharing,
 * call the engine or server, and then call UpdateControls, which redraws labels, the unread badge,
 * status pills, footer text and both share bars from those fields. Starting a share runs through
 * an interrupt confirmation, a target picker and target checks before StartShareWithTargetAsync
 * sets capture exclusion, starts the engine share and installs overlays, resetting its share
 * fields if the share never starts. Chat and transcript lines are stored once and feed both the
 * docked side panel and a lazily created floating panel window, and they raise unread counters
 * only when no visible surface shows them.
 */
using Microsoft.Win32.SafeHandles;
using NordeLix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BrivoDor.Overlay;
using BrivoDor.UI;
using Decoder = FlyleafLib.MediaFramework.MediaDecoder.Decoder;
using static BrivoDor.Meeting.MeetingLiveKitEngine;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议房间:顶栏标题工具栏 | 紧凑工具条 | 双栏 —— 主区(共享为主/金
/// 字塔视频瓦片) + 右侧 288px 浮动卡片(成员/转写/聊天),均引擎真实
/// 数据驱动。共享时工具条退居顶栏右侧;红色离开/结束按钮气泡向上
/// 弹出菜单(结束会议仅发起者可见)。画布底色保持临终关怀设计系统
/// 冷灰浅色模式约定(--bg:#F5F7FA),卡片/顶栏为纯白。
/// </summary>
public partial class MeetingRoomWindow
{
    /// <summary>
    /// Switches this window's display affinity: when excluded it asks Win32.TryExcludeFromCapture
    /// to hide the window from screen capture, otherwise it restores WDA_NONE. It returns quietly
    /// while the window has no handle yet and only logs exceptions, so starting or stopping a share
    /// is not interrupted by a failed switch.
    /// </summary>
    private void SetCaptureExcluded(bool excluded)
    {
        // 共享会议页面时,WDA 必须也切 EXCLUDE,否则取景框会把本窗口
        // 的 UI 也一起抓走(WGC 整屏/窗口均可见)。
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            if (excluded) Win32.TryExcludeFromCapture(hwnd);
            else Win32.SetWindowDisplayAffinity(hwnd, Win32.WDA_NONE);
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"meeting room: WDA 切换失败 {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves a participant identity through _participants; an identity not in the list yields
    /// the generic attendee label instead of null, so callers can show the result directly.
    /// </summary>
    private string NameOf(string identity)
    {
        var p = _participants.FirstOrDefault(x => x.Identity == identity);
        return p != null ? DisplayName(p) : "参会人";
    }

    /// <summary>
    /// Redraws toolbar labels, the unread badge, pills, footer and both share bars purely from the
    /// current state fields, so it can be called repeatedly; callers set their fields first and
    /// call it afterwards.
    /// </summary>
    private void UpdateControls()
    {
        // 总是按状态重画工具条标签 —— 共享条/顶栏/底栏各实例 Content
        // 与主会场对齐(静音/取消静音 · 摄像头 · 举手 等,不得转成光秃
        // 的"共享中"),演示条是覆在主会场上的浮层,工具条保持可见。
        MicButton.Content = _micOn ? "静音麦克风" : "取消静音";
        CameraButton.Content = _camOn ? "关闭摄像头" : "打开摄像头";
        ShareButton.Content = _localSharing ? "停止共享" : "屏幕共享";
        HandButton.Content = _handRaised ? "已举手" : "举手";
        MessagesButton.Content = "聊天";
        MoreButton.Content = "更多";
        LeaveButton.Content = IsManager ? "结束" : "离开";
        LeaveLabel.Text = IsManager ? "结束" : "离开";
        _shareBar?.SetDangerLabel(IsManager ? "结束" : "离开");
        _remoteShareBar?.SetDangerLabel(IsManager ? "结束" : "离开");

        // The badge merges unread chat and transcript counts and shows only while the docked panel
        // is closed; e.g. 7 chat plus 5 transcript gives "12" with the wider 5px padding, while
        // 150 shows "99+".
        var unreadTotal = _unreadChat + _unreadTranscript;
        if (unreadTotal > 0 && !_panelOpen)
        {
            // 弱化未读红点为小角标(规范:角标不盖标签正文)。
            MessagesBadge.Visibility = Visibility.Visible;
            MessagesDot.Visibility = Visibility.Collapsed;
            MessagesBadgeText.Text = unreadTotal > 99 ? "99+" : unreadTotal.ToString();
            MessagesBadge.Padding = unreadTotal > 9
                ? new Thickness(5, 0, 5, 0)
                : new Thickness(4, 0, 4, 0);
        }
        else
        {
            MessagesBadge.Visibility = Visibility.Collapsed;
            // With nothing unread, or with the panel open, the number badge hides and the small
            // dot appears only as an open-panel marker.
            MessagesDot.Visibility = _panelOpen ? Visibility.Visible : Visibility.Collapsed;
        }
        RecordingPill.Visibility = _recording ? Visibility.Visible : Visibility.Collapsed;
        AsrPill.Visibility = _captions ? Visibility.Visible : Visibility.Collapsed;

        FooterMeetingNo.Text = MeetingLink.FormatRoomNo(_join.Meeting.DisplayNo);
        FooterRecording.Text = _recording ? "录制中" : "已关闭";
        FooterRecording.Foreground = new SolidColorBrush(_recording
            ? Color.FromRgb(0xDE, 0x5A, 0x4B) : Color.FromRgb(0x9E, 0xA8, 0xB2));
        FooterCaptions.Text = _captions ? "已开启" : "已关闭";
        FooterCaptions.Foreground = new SolidColorBrush(_captions
            ? Color.FromRgb(0x12, 0xA5, 0x94) : Color.FromRgb(0x9E, 0xA8, 0xB2));
        // The annotate cell needs all three conditions: a local share in progress, an installed
        // annotation overlay, and the annotation capability.
        AnnotateCell.Visibility = _localSharing && _annotation != null && _capabilities.Annotation
            ? Visibility.Visible
            : Visibility.Collapsed;

        // 远端共享条的状态镜像(麦克风 / 摄像头 / 举手 / 聊天)。
        // 远端共享条自己的图标组也要按当前状态重画,否则开关麦克风
        // 后图标的"已静音"态不会跟到远端共享条。
        if (_remoteShareBar is not null)
        {
            // SyncStates takes a muted flag, hence the inverse of _micOn; the remote bar is
            // refreshed whenever it exists, regardless of local sharing.
            _remoteShareBar.SyncStates(!_micOn, _camOn, sharing: false);
            _remoteShareBar.SetHandRaised(_handRaised);
            SyncShareBarChatState();
        }
        // 共享演示条是覆在主会场上的浮层,仅重画状态(已静音/打开摄像头/
        // 已举手/停止共享)& 分界态,工具条照旧显示。
        if (_shareBar is not null && _localSharing)
        {
            // The local share bar is only refreshed while this client is sharing, and also carries
            // the annotation overlay's presence and whether annotating is on.
            _shareBar.SyncStates(!_micOn, _camOn, sharing: true);
            _shareBar.SetHandRaised(_handRaised);
            _shareBar.SetAnnotateState(_annotation is not null, _annotating);
            SyncShareBarChatState();
        }

        // Speaking visuals and tab titles come last so they read the counters and flags already
        // applied above.
        ApplySpeakingVisuals();
        UpdateTabTitles();
    }
    /// <summary>
    /// Toggles a borderless maximized mode. Entering saves the current style, state and resize
    /// mode; leaving restores exactly those, so the saved fields only hold meaningful values while
    /// _fullscreen is true.
    /// </summary>
    private void OnFullscreenClick(object sender, RoutedEventArgs e)
    {
        if (!_fullscreen)
        {
            _prevStyle = WindowStyle;
            _prevState = WindowState;
            _prevResize = ResizeMode;
            // The caption is removed before maximizing so the maximized window appears without its
            // title bar.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _fullscreen = true;
        }
        else
        {
            WindowStyle = _prevStyle;
            ResizeMode = _prevResize;
            WindowState = _prevState;
            _fullscreen = false;
        }
    }

    /// <summary>
    /// The lock check applies only when turning the mic on: it blocks when the host has locked
    /// mics, unless this user is a manager or has been granted speech.
    /// </summary>
    private async void OnMicClick(object sender, RoutedEventArgs e)
    {
        if (_engine == null) return;
        // 被全员禁麦时,被点名的人仍可打开; 其他人提示等点名。
        if (!_micOn && _micLocked && !IsManager && !_micCanSpeak)
        {
            Toast("主持人已全员禁麦,等待主持人点名开麦");
            return;
        }
        var next = !_micOn;
        // 连接尚未完成时不能操作 LiveKit 本地麦克风;改为记住用户意图,
        // 连接就绪后再应用。
        if (!_engineReady)
        {
            // Before the connection is ready the engine is not touched: the wanted state goes into
            // _micIntentDuringConnect and _micOn is set right away so the button shows the choice.
            _micIntentDuringConnect = next;
            _micOn = next;
            UpdateControls();
            NordeLix.NordeLixLog.D($"meeting room: 连接完成前切换麦克风,记住意图 micOn={next}");
            return;
        }
        // Once connected, this path does not set _micOn itself; it only asks the engine for the
        // new state, and failures are reported and toasted instead of escaping the async void
        // handler.
        try { _engine.SetMicEnabled(next); }
        catch (Exception ex)
        {
            ErrorReporter.ReportError("media", "麦克风开关失败", ex);
            Toast("麦克风操作失败:" + ex.Message);
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Asks the engine for the opposite of _camOn without changing _camOn here; exceptions are
    /// reported and shown as a toast.
    /// </summary>
    private void OnCameraClick(object sender, RoutedEventArgs e)
    {
        if (_engine == null) return;
        try { _engine.SetCameraEnabled(!_camOn); }
        catch (Exception ex)
        {
            ErrorReporter.ReportError("media", "摄像头开关失败", ex);
            Toast("摄像头操作失败:" + ex.Message);
        }
    }

    private async void OnHandClick(object sender, RoutedEventArgs e)
    {
        await ToggleHandAsync();
    }

    /// <summary>
    /// The flag is flipped before the engine call is awaited, and the controls are redrawn only
    /// after SetHandAsync completes.
    /// </summary>
    private async Task ToggleHandAsync()
    {
        if (_engine == null) return;
        _handRaised = !_handRaised;
        try { await _engine.SetHandAsync(_handRaised); }
        catch (Exception ex)
        {
            _handRaised = !_handRaised;
            ErrorReporter.ReportError("other", "举手失败", ex);
            Toast("举手操作失败:" + ex.Message);
        }
        UpdateControls();
    }

    /// <summary>
    /// Works as a toggle: while sharing locally it tears the share down; otherwise it runs the
    /// start flow with its confirmations and checks.
    /// </summary>
    private async void OnShareClick(object sender, RoutedEventArgs e)
    {
        if (_engine == null) return;
        if (_localSharing)
        {
            // Teardown order: engine share stopped, flag cleared, annotation overlay removed,
            // floating panel hidden, then the local share UI finished before the screen layer and
            // controls redraw from the cleared flag.
            _engine.StopScreenShare();
            _localSharing = false;
            UninstallAnnotationOverlay();
            HideMeetingPanelForShareEnd();
            FinishLocalShareUi();
            UpdateScreenLayer();
            UpdateControls();
            return;
        }

        // 已有参会人在共享:发起前弹出打断确认,同意才发服务端
        // Interrupt,再开始自己的共享。
        if (_activeScreenIdentity.Length > 0)
        {
            var confirm = new ShareInterruptDialogWindow();
            if (!confirm.ShowConfirm(this)) return;
            try
            {
                await MeetingApi.InterruptScreenShareAsync(_join.Meeting.MeetingNo, _join.Token);
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportError("share", "打断共享失败", ex);
                Toast("打断共享失败:" + ex.Message);
                return;
            }
        }
        // _sharePicking keeps a second picker from opening while one is awaited; the finally block
        // clears it even when the picker throws.
        if (_sharePicking) return;
        _sharePicking = true;
        SharePickerWindow.ShareTarget? pick;
        try
        {
            pick = await ShareTargetPicker.PickAsync(this);
        }
        catch (Exception ex)
        {
            // 共享选择器自身打开失败:async void 点击处理器里异常会被吞掉(界面无反应),
            // 这里兜住并提示。
            NordeLixLog.D("share: 选择共享目标失败 " + ex);
            ErrorReporter.ReportError("share", "共享选择器打开失败", ex);
            Toast("无法打开共享选择器:" + ex.Message);
            return;
        }
        finally { _sharePicking = false; }
        // A null result means the picker was dismissed without a choice.
        if (pick is null) return;
        var target = pick;
        // Rejects this window itself by comparing handles; a zero WindowId, as for a display
        // target, skips the comparison.
        if (target.WindowId != IntPtr.Zero
            && target.WindowId == new WindowInteropHelper(this).Handle)
        {
            Toast("不能共享会议窗口本身,请选择其他窗口或整屏");
            return;
        }
        // A second guard compares the picked window title with this window's title through
        // MeetingShareGuard before starting.
        if (MeetingShareGuard.IsOwnMeetingWebPage(target.WindowTitle, Title))
        {
            Toast("不能共享正在观看本会议的网页,请换一个窗口或整屏");
            return;
        }
        await StartShareWithTargetAsync(target);
    }

    /// <summary>
    /// Starts the engine share for an already checked target. The encoding profile comes from the
    /// online count, at least 1, and ShareCapturePolicy decides from which of window, display and
    /// preset item are present whether capture exclusion applies and whether annotation is allowed.
    /// </summary>
    private async Task StartShareWithTargetAsync(SharePickerWindow.ShareTarget target)
    {
        if (_engine == null) return;
        var profile = ShareProfileFor(Math.Max(1, OnlineCount));
        var frame = ShareFrameFor(target);
        var windowShare = target.IsWindowShare;
        var (captureRegion, allowAnnotation) = ShareCapturePolicy.For(
            windowShare,
            target.WindowId != IntPtr.Zero,
            target.DisplayId != IntPtr.Zero,
            target.Item is not null);
        NordeLix.NordeLixLog.D($"meeting share: target=\"{target.Title}\" " +
            $"window=0x{target.WindowId.ToInt64():X} display=0x{target.DisplayId.ToInt64():X} " +
            $"item={(target.Item is null ? "no" : "preset")} windowShare={windowShare} " +
            $"captureRegion={captureRegion} allowAnnotation={allowAnnotation}");
        // Share fields are stored before the await so helpers running during and after the start
        // see the new frame; the danmaku probe returns to Idle, its session counter advances and
        // its warning flag resets for the new share.
        _shareFrame = frame;
        _windowShare = windowShare;
        _captureRegion = captureRegion;
        _shareWindowMissing = false;
        _shareDanmakuProbe = ShareDanmakuProbeState.Idle;
        _shareDanmakuProbeSession++;
        _shareDanmakuWdaWarned = false;
        // 共享期间会议窗必须排除在捕获之外(WDA),否则会议窗口
        // 叠到共享区域会把自身抓走。
        if (captureRegion) SetCaptureExcluded(true);
        // 共享期间弹幕浮层也要排除在捕获之外;排除失败时隐藏它,
        // 以免对端在共享画面里看到弹幕。
        if (captureRegion && _liveOverlay is { IsClosed: false } &&
            !_liveOverlay.SetCaptureExcluded(true))
        {
            _liveOverlay.SetVisible(false);
        }
        try
        {
            await _engine.StartScreenShareAsync(target.WindowId, target.DisplayId, audio: true,
                maxWidth: profile.Width, maxHeight: profile.Height, fps: profile.Fps, maxBitrate: profile.MaxBitrate,
                presetItem: target.Item);
            // await 期间会议可能已离开或共享未真正开始;必须重新判空/重新
            // 判 IsScreenSharing 再做后续 UI/状态更新。
            if (_leaving) return;
            // If the engine is gone or reports no share after the await, the share fields return
            // to their idle values, with _captureRegion back to true, and the dock and live
            // overlay are repositioned without marking a local share.
            if (_engine is null || !_engine.IsScreenSharing)
            {
                _shareFrame = default;
                _windowShare = false;
                _captureRegion = true;
                _shareWindowMissing = false;
                SetCaptureExcluded(false);
                RepositionShareDock();
                UpdateLiveOverlayPosition();
                UpdateLiveOverlayVisibility();
                return;
            }
            // Only a confirmed share sets _localSharing, installs annotation using the policy
            // result, and minimizes the meeting window before layout and controls are refreshed.
            _localSharing = true;
            InstallAnnotationOverlay(frame, windowShare, allowAnnotation, captureRegion);
            MinimizeForShare();
            RepositionShareDock();
            UpdateLiveOverlayPosition();
            UpdateLiveOverlayVisibility();
            UpdateScreenLayer();
            UpdateControls();
        }
        catch (Exception ex)
        {
            // On an exception the same fields reset and capture exclusion is lifted before the
            // error is reported and toasted.
            _shareFrame = default;
            _windowShare = false;
            _captureRegion = true;
            _shareWindowMissing = false;
            SetCaptureExcluded(false);
            UpdateLiveOverlayVisibility();
            RepositionShareDock();
            UpdateLiveOverlayPosition();
            ErrorReporter.ReportError("share", "屏幕共享启动失败", ex);
            Toast("屏幕共享启动失败:" + ex.Message);
        }
    }
    /// <summary>
    /// Toggles the docked panel: opening widens the side column to 336 and lands on the chat tab
    /// (index 2), clearing unread chat.
    /// </summary>
    private void OnMessagesClick(object sender, RoutedEventArgs e)
    {
        if (_panelOpen)
        {
            OnClosePanelClick(sender, e);
            return;
        }
        _panelOpen = true;
        SidePanel.Visibility = Visibility.Visible;
        SideColumn.Width = new GridLength(336);
        ShowPanelTab(2);
        _unreadChat = 0;
        UpdateControls();
    }

    /// <summary>
    /// Closing collapses the column to 0, clears both unread counters, detaches the member hosts
    /// and empties _memberSignature along with them, then schedules a visibility report.
    /// </summary>
    private void OnClosePanelClick(object sender, RoutedEventArgs e)
    {
        _panelOpen = false;
        SidePanel.Visibility = Visibility.Collapsed;
        SideColumn.Width = new GridLength(0);
        _unreadChat = 0;
        _unreadTranscript = 0;
        DetachAllMemberHosts();
        _memberSignature = "";
        UpdateControls();
        ReportVisibilitySoon();
    }

    /// <summary>
    /// Sends the mute_all mic policy with the meeting number and join token; the success toast
    /// appears only after the server call returns.
    /// </summary>
    private async void OnMuteAllClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await MeetingApi.SetMicPolicyAsync(_join.Meeting.MeetingNo, _join.Token, "mute_all");
            Toast("已全部静音;可在成员行点名开麦");
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportError("other", "全员静音失败", ex);
            Toast("全员静音失败:" + ex.Message);
        }
    }

    private void OnChatTabClick(object sender, RoutedEventArgs e)
    {
        ShowPanelTab(2);
    }

    private void OnTranscriptTabClick(object sender, RoutedEventArgs e)
    {
        ShowPanelTab(1);
    }

    private void OnMembersTabClick(object sender, RoutedEventArgs e)
    {
        ShowPanelTab(0);
    }
    /// <summary>
    /// Tab indices are 0 members, 1 transcript, 2 chat. Only that tab's list shows, the composer
    /// only on chat and the member footer only on members, and the unread counter of the tab being
    /// shown is cleared.
    /// </summary>
    private void ShowPanelTab(int tab)
    {
        _panelTab = tab;
        MembersList.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        TranscriptList.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        ChatList.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
        ChatComposer.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
        MemberFooter.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        // 活动态: 主色字 + 浅主色底; 未选中为灰字透明底。
        var active = new SolidColorBrush(Color.FromRgb(0x00, 0x4B, 0x98));
        var idle = new SolidColorBrush(Color.FromRgb(0x5B, 0x6F, 0x83));
        var activeBg = new SolidColorBrush(Color.FromRgb(0xEA, 0xF5, 0xFD));
        var idleBg = Brushes.Transparent;
        MembersTabButton.Foreground = tab == 0 ? active : idle;
        TranscriptTabButton.Foreground = tab == 1 ? active : idle;
        ChatTabButton.Foreground = tab == 2 ? active : idle;
        MembersTabButton.Background = tab == 0 ? activeBg : idleBg;
        TranscriptTabButton.Background = tab == 1 ? activeBg : idleBg;
        ChatTabButton.Background = tab == 2 ? activeBg : idleBg;
        if (tab == 1) _unreadTranscript = 0;
        if (tab == 2) _unreadChat = 0;
        // Mute-all is offered only on the members tab and only to managers.
        MuteAllButton.Visibility = tab == 0 && IsManager ? Visibility.Visible : Visibility.Collapsed;
        // Members are rebuilt on every tab switch, not only when switching to tab 0.
        RebuildMembers();
        ReportVisibilitySoon();
        UpdateTabTitles();
        UpdateControls();
    }

    /// <summary>
    /// The transcript tab hides when the capability is off; members show the Humans count,
    /// transcript shows its unread count, and chat shows the total lines in _chatView (at most
    /// 500), not unread ones.
    /// </summary>
    private void UpdateTabTitles()
    {
        TranscriptTabButton.Visibility = _capabilities.Transcript
            ? Visibility.Visible
            : Visibility.Collapsed;
        MembersTabButton.Content = $"成员 {Humans.Count}";
        TranscriptTabButton.Content = _unreadTranscript > 0
            ? $"转写 {_unreadTranscript}"
            : "转写";
        ChatTabButton.Content = _chatView.Count > 0
            ? $"聊天 {_chatView.Count}"
            : "聊天";
    }

    private void OnSendChatClick(object sender, RoutedEventArgs e) => SendChat();

    private void OnChatInputKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends and is marked handled; Shift+Enter is left to the text box.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            SendChat();
        }
    }

    /// <summary>
    /// Trimmed empty input, or no engine, is ignored and the text kept. Otherwise the line is
    /// echoed locally first, labelled with the local name or a fallback when it is empty, then sent
    /// with this user's uid, and the input cleared.
    /// </summary>
    private void SendChat()
    {
        var text = ChatInput.Text.Trim();
        if (text.Length == 0 || _engine == null) return;
        AppendChat(_localName.Length > 0 ? _localName : "我", text, true);
        _engine.SendChat(_join.Uid.ToString(), _localName, text);
        ChatInput.Text = "";
    }

    /// <summary>
    /// Adds the line to two stores: _chatView for the docked list and _chatBubbles for the floating
    /// window, each trimmed from the oldest end to 500 entries.
    /// </summary>
    private void AppendChat(string name, string text, bool own)
    {
        _chatView.Add(own ? "我: " + text : $"{name}: {text}");
        // One item is added per call, so one RemoveAt(0) holds the view at 500; the 501st line
        // drops the first.
        if (_chatView.Count > 500) _chatView.RemoveAt(0);
        ChatList.ScrollIntoView(_chatView[^1]);
        UpdateTabTitles();
        // 同步到浮动聊天窗的气泡列表,并按开关推送弹幕(见 PushDanmakuToActiveLayer)。
        _chatBubbles.Add(new ChatBubbleEntry { Sender = name, Text = text, Mine = own });
        while (_chatBubbles.Count > 500) _chatBubbles.RemoveAt(0);
        if (_danmakuOn && _capabilities.Danmaku)
            PushDanmakuToActiveLayer(name, text, own);
        // Unread counts only others' messages while neither the floating window is visible nor the
        // docked panel is open on the chat tab.
        if (!own
            && _meetingChatWindow?.IsVisible != true
            && (!_panelOpen || _panelTab != 2))
        {
            _unreadChat++;
            UpdateTabTitles();
            UpdateControls();
        }
    }

    /// <summary>
    /// True when either chat surface is up; the docked panel counts whichever tab it shows.
    /// </summary>
    private bool ChatSurfaceVisible
        => _panelOpen || _meetingChatWindow?.IsVisible == true;

    /// <summary>
    /// Creates the floating panel once, built over _chatBubbles, and reuses it; its close button
    /// hides rather than closes it, so the same instance and its handlers stay attached.
    /// </summary>
    private ChatSurfaceWindow EnsureMeetingChatWindow()
    {
        if (_meetingChatWindow is not null) return _meetingChatWindow;

        var win = new ChatSurfaceWindow(ChatSurfaceMode.Lines, _chatBubbles);
        win.SendRequested += SendChatFromWindow;
        win.CloseClicked += () =>
        {
            win.Hide();
            SyncShareBarChatState();
        };
        win.TabChanged += _ =>
        {
            RefreshFloatingPanelData();
            SyncShareBarChatState();
        };
        _meetingChatWindow = win;
        return win;
    }

    /// <summary>
    /// Clicking the tab already shown hides the window; otherwise the window is shown, member or
    /// transcript data is loaded for that tab, the tab is switched and the window positioned.
    /// </summary>
    private void ToggleMeetingPanel(PanelTab tab)
    {
        if (_meetingChatWindow is { IsVisible: true } open && open.ActiveTab == tab)
        {
            open.Hide();
            SyncShareBarChatState();
            return;
        }

        var win = EnsureMeetingChatWindow();
        win.Topmost = true;
        if (!win.IsVisible) win.Show();
        if (tab == PanelTab.Members)
            win.SetMembers(BuildFloatingMembers());
        else if (tab == PanelTab.Transcript)
            win.SetTranscript(BuildFloatingTranscript());
        win.ShowTab(tab);
        PositionMeetingChatWindow();
        // 布局可能尚未落定(如共享中刚最小化),下一帧再按真实 bounds 修正一次位置。
        Dispatcher.BeginInvoke(new Action(PositionMeetingChatWindow), System.Windows.Threading.DispatcherPriority.Loaded);
        // Only the chat tab takes activation and input focus; opening the members tab clears no
        // counter.
        if (tab == PanelTab.Messages)
        {
            win.Activate();
            win.FocusInput();
            _unreadChat = 0;
        }
        else if (tab == PanelTab.Transcript)
            _unreadTranscript = 0;
        UpdateTabTitles();
        UpdateControls();
        SyncShareBarChatState();
        NordeLix.NordeLixLog.D($"meeting panel: 共享浮动面板已打开 tab={tab}");
    }

    /// <summary>
    /// Lists the local participant first and everyone else in original order, the index keeping
    /// ties stable; hosts and admins carry their role label.
    /// </summary>
    private IReadOnlyList<PanelMemberEntry> BuildFloatingMembers()
        => Humans
            .Select((p, i) => new { Person = p, Index = i })
            .OrderBy(x => x.Person.Identity == _engine?.LocalIdentity ? 0 : 1)
            .ThenBy(x => x.Index)
            .Select(x => x.Person)
            .Select(p => new PanelMemberEntry
            {
                Name = DisplayName(p),
                RoleText = RoleOf(p) switch { "host" => "主持人", "admin" => "管理员", _ => "" },
                CameraOn = p.CamOn,
                IsSelf = p.IsLocal,
                AvatarBrush = AvatarBrush(DisplayName(p)),
            })
            .ToList();

    /// <summary>
    /// Orders lines by AtShown, the earliest time recorded for each line.
    /// </summary>
    private IReadOnlyList<TranscriptEntry> BuildFloatingTranscript()
        => _transcriptIndex.Values
            .OrderBy(vm => vm.AtShown)
            .Select(vm => new TranscriptEntry
            {
                Name = vm.Name,
                Text = vm.Text,
                TimeText = MeetingApi.FormatClock(vm.AtShown),
                Initial = TranscriptInitials(vm.Name),
                AvatarBrush = AvatarBrush(vm.Name),
            })
            .ToList();

    /// <summary>
    /// Hides the floating panel only if it is showing, then resyncs the share bars.
    /// </summary>
    private void HideMeetingPanelForShareEnd()
    {
        if (_meetingChatWindow is not { IsVisible: true } win) return;
        win.Hide();
        SyncShareBarChatState();
    }

    /// <summary>
    /// Reloads only the members or transcript tab of a visible floating window; the chat tab is not
    /// rebuilt here.
    /// </summary>
    private void RefreshFloatingPanelData()
    {
        if (_meetingChatWindow is not { IsVisible: true } win) return;
        if (win.ActiveTab == PanelTab.Members)
            win.SetMembers(BuildFloatingMembers());
        else if (win.ActiveTab == PanelTab.Transcript)
            win.SetTranscript(BuildFloatingTranscript());
    }

    /// <summary>
    /// Pins the floating window to the stage's top right. During a local share the stage is the
    /// share frame in device pixels; otherwise it is StageRoot in device pixels, and matrix
    /// converts back to WPF units for Left, Top and Height.
    /// </summary>
    private void PositionMeetingChatWindow()
    {
        if (_meetingChatWindow is not { IsVisible: true } win || !IsLoaded) return;
        var matrix = PresentationSource.FromVisual(this) is HwndSource source
            ? source.CompositionTarget?.TransformFromDevice ?? Matrix.Identity
            : Matrix.Identity;
        Int32Rect stage;
        if (_localSharing && _shareFrame.Width > 0)
        {
            stage = _shareFrame;
        }
        else if (StageRoot.ActualWidth > 0 && StageRoot.ActualHeight > 0)
        {
            var topLeft = StageRoot.PointToScreen(new Point(0, 0));
            // 窗口最小化时屏幕坐标是 -32000 一类的隐藏哨兵,而 ActualWidth/Height
            // 仍是旧的正值;此时不定位,等下一次布局后再按真实 bounds 定位。
            if (topLeft.X < -10000 || topLeft.Y < -10000) return;
            var deviceMatrix = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice
                ?? Matrix.Identity;
            // PointToScreen already returns device pixels, so only the size is scaled by
            // TransformToDevice.
            stage = new Int32Rect(
                (int)Math.Round(topLeft.X),
                (int)Math.Round(topLeft.Y),
                (int)Math.Round(StageRoot.ActualWidth * deviceMatrix.M11),
                (int)Math.Round(StageRoot.ActualHeight * deviceMatrix.M22));
        }
        else
        {
            return;
        }

        // 面板窗宽 360,贴舞台右上角(留 12 边距),高度在 240~560 之间随舞台高度。
        win.Width = 360;
        // At 150% scaling, with a stage at X 0, width 1920 and height 1080: Left is 1280 - 360 - 8
        // = 912, Top is 8, and (1080 - 24) / 1.5 = 704 clamps to the 560 maximum.
        win.Left = (stage.X + stage.Width) * matrix.M11 - win.Width - 12 * matrix.M11;
        win.Top = stage.Y * matrix.M22 + 12 * matrix.M22;
        var availableHeight = (stage.Height - 24) * matrix.M22;
        win.Height = Math.Max(240, Math.Min(560, availableHeight));
    }

    private void HideMeetingChatWindow()
    {
        if (_meetingChatWindow is not { IsVisible: true } win) return;
        win.Hide();
        SyncShareBarChatState();
    }

    /// <summary>
    /// Mirrors panel state onto both share bars: members lights only when the floating window shows
    /// members, chat lights whenever a surface is open otherwise, including the docked panel on any
    /// tab, and the unread dot follows the combined counters.
    /// </summary>
    private void SyncShareBarChatState()
    {
        var open = ChatSurfaceVisible;
        var membersActive = _meetingChatWindow is { IsVisible: true } win
            && win.ActiveTab == PanelTab.Members;
        _shareBar?.SetMembersActive(open && membersActive);
        _shareBar?.SetChatActive(open && !membersActive);
        _shareBar?.SetChatUnread(_unreadChat + _unreadTranscript > 0);
        _remoteShareBar?.SetMembersActive(open && membersActive);
        _remoteShareBar?.SetChatActive(open && !membersActive);
        _remoteShareBar?.SetChatUnread(_unreadChat + _unreadTranscript > 0);
    }

    /// <summary>
    /// Same echo-then-send path as SendChat, but the text comes from the floating window, so
    /// ChatInput is left untouched.
    /// </summary>
    private void SendChatFromWindow(string text)
    {
        var clean = text.Trim();
        if (clean.Length == 0 || _engine == null) return;
        AppendChat(_localName.Length > 0 ? _localName : "我", clean, true);
        _engine.SendChat(_join.Uid.ToString(), _localName, clean);
    }
    /// <summary>
    /// Inserts or updates a transcript line keyed by MsgId, or by uid and timestamp without one.
    /// Updates overwrite the text, keep Final once set, and outside live mode move AtShown earlier
    /// when an earlier At arrives.
    /// </summary>
    private void UpsertTranscript(MeetingApi.MeetingTranscriptLine line, bool live = false)
    {
        // 空文本是服务端的"清空字幕"信号,不是一条要入历史的转写:
        // 不入表,实时模式下只刷新字幕。
        if (line.Text.Trim().Length == 0)
        {
            if (live) ShowSubtitle(line);
            return;
        }
        // A missing At (0 or less) is stamped with the current UTC milliseconds, so a line lacking
        // both MsgId and At gets a key from its arrival time.
        var t = line.At > 0 ? line.At : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var key = !string.IsNullOrEmpty(line.MsgId) ? line.MsgId : $"{line.Uid}:{t}";
        if (_transcriptIndex.TryGetValue(key, out var vm))
        {
            // 同一句:服务端后到的修正版覆盖之前的文字。
            if (vm.Final && !line.Final) return; // 已定稿,不被晚到的预览盖掉
            vm.Text = line.Text;
            vm.Final = line.Final || vm.Final;
            if (!string.IsNullOrWhiteSpace(line.Name)) vm.Name = line.Name;
            // A row shown at 1000 that receives a history copy with At 900 moves AtShown to 900,
            // reordering it in BuildFloatingTranscript; live updates never move it.
            if (!live && line.At > 0 && line.At < vm.AtShown) vm.AtShown = line.At;
            UpdateTranscriptRow(vm);
        }
        else
        {
            var rowRef = BuildTranscriptRow(line, t);
            vm = new MeetingTranscriptLineVm
            {
                MsgId = line.MsgId,
                Uid = line.Uid,
                Name = line.Name,
                Text = line.Text,
                Final = line.Final,
                At = t,
                AtShown = t,
                Row = rowRef,
            };
            _transcriptIndex[key] = vm;
            TranscriptList.Items.Add(rowRef.Item);
        }
        if (vm.Row is { } tracked)
            TranscriptList.ScrollIntoView(tracked.Item);
        // Every insert or update, revisions of the same line included, adds one unread unless the
        // docked panel or the visible floating panel is on the transcript tab; a preview ignored
        // after finalization adds none.
        if ((!_panelOpen || _panelTab != 1)
            && _meetingChatWindow is not { IsVisible: true, ActiveTab: PanelTab.Transcript })
        {
            _unreadTranscript++;
            UpdateControls();
        }
        // A visible floating transcript is rebuilt in full from the index on each change.
        if (_meetingChatWindow is { IsVisible: true } win && win.ActiveTab == PanelTab.Transcript)
            win.SetTranscript(BuildFloatingTranscript());
        if (live) ShowSubtitle(line);
    }
}
