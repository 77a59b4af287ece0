/*
 * Builds the rows of the meeting member list and handles the member actions reached from them.
 * AddMemberRow builds each ListBoxItem from an avatar, a name with a role badge, a status line
 * with a device badge, and camera and mic icons. It stores a MemberRowRef in the item's Tag and
 * attaches a context menu from BuildMemberMenu. Manager menu items call MemberAction, which
 * submits the request through MeetingApi and shows a toast. While sharing, clicking a camera-on
 * row calls ToggleSharePin, which edits _sharePinned and then rebuilds the share dock. Dialogs
 * opened while sharing or minimized are centred, topmost and excluded from capture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace BrivoDor.Meeting;

public partial class MeetingRoomWindow : Window
{
    void AddMemberRow(MeetingLiveKitEngine.ParticipantInfo p, bool showVideo)
    {
        // The role policy wins when present. Without one, or when it returns null, the local user
        // falls back to the window's own _role and everyone else counts as "participant".
        var role = _rolePolicy?.RoleOf(p.UserId) ?? (p.IsLocal ? _role : "participant");
        // The grid has three columns: a fixed 52px avatar column, a star column for name and
        // status that absorbs leftover width, and an auto column sized to the status icons.
        var row = new Grid { Height = 58, Margin = new Thickness(2, 0, 2, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var avatar = new Grid { Width = 48, Height = 48, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // Grid children stack in insertion order, so the coloured circle lies underneath, the
        // initial sits on it, and any video host added later covers both.
        avatar.Children.Add(new Shapes.Ellipse { Fill = AvatarBrush(DisplayName(p)), Width = 44, Height = 44, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        avatar.Children.Add(new TextBlock { Text = FirstChar(DisplayName(p)), FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        // ★ 成员行小头像 = 摄像头缩略视频窗口
        if (showVideo && HasVideo(p))
        {
            // At 44px with CornerRadius 22 the video host is a circle exactly covering the 44px
            // name circle.
            var host = new HwndHostVideoView { Width = 44, Height = 44, CornerRadius = 22,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The host is bound on Loaded and released on Unloaded, so it stays registered in
            // _memberHosts only while the row is in the visual tree.
            host.Loaded += (_, _) => AttachCameraHost(host, p.Identity, p.IsLocal, _memberHosts, true);
            host.Unloaded += (_, _) => DetachCameraHost(host, _memberHosts);
            avatar.Children.Add(host);
        }
        // The local user gets a 48px ring drawn around the 44px avatar, leaving a 2px gap on each
        // side.
        if (p.IsLocal)
            avatar.Children.Add(new Shapes.Ellipse { Width = 48, Height = 48, Stroke = new SolidColorBrush(Color.FromRgb(0x00, 0x91, 0xDB)), StrokeThickness = 1.5 });
        Grid.SetColumn(avatar, 0);
        row.Children.Add(avatar);

        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        var nameText = new TextBlock { Text = DisplayName(p), FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x26, 0x38)), MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis };
        nameLine.Children.Add(nameText);
        // Only host and admin get a badge; the host's is amber and the admin's is blue, and plain
        // participants show no badge.
        if (role is "host" or "admin")
            nameLine.Children.Add(new Border
            {
                Background = new SolidColorBrush(role == "host" ? Color.FromRgb(0xFF, 0xF5, 0xE4) : Color.FromRgb(0xEA, 0xF5, 0xFD)),
                BorderBrush = new SolidColorBrush(role == "host" ? Color.FromRgb(0xF3, 0xE1, 0xC2) : Color.FromRgb(0xBF, 0xE1, 0xF6)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(6, 0, 0, 0),
                Child = new TextBlock { Text = role == "host" ? "主持人" : "管理员", FontSize = 11,
                    Foreground = new SolidColorBrush(role == "host" ? Color.FromRgb(0xA9, 0x71, 0x1E) : Color.FromRgb(0x00, 0x4B, 0x98)) },
            });
        who.Children.Add(nameLine);

        var subText = new TextBlock { Text = MemberStatus(p, role), FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x6F, 0x83)), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // The status text sits in the star column and trims with an ellipsis, so the device badge
        // in the auto column keeps its full width.
        var subLine = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        subLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        subLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(subText, 0); subLine.Children.Add(subText);
        var dev = BuildDeviceBadge(DeviceOf(p));
        if (dev is not null)
        {
            dev.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(dev, 1);
            subLine.Children.Add(dev);
        }
        who.Children.Add(subLine);
        Grid.SetColumn(who, 1);
        row.Children.Add(who);

        var status = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        // The "watching" tag appears only while sharing and only for members pinned into the video
        // dock.
        if (IsSharing && _sharePinned.Contains(p.Identity))
            status.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xF5, 0xFD)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xBF, 0xE1, 0xF6)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(0, 0, 6, 0),
                Child = new TextBlock { Text = "在看", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x4B, 0x98)) },
            });
        // The camera icon follows CameraIntent, so it also shows for members whose video is still
        // on standby.
        if (CameraIntent(p))
        {
            status.Children.Add(new BrivoDor.UI.InClassIcon { Icon = "cam", Width = 16, Height = 16, Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x91, 0xDB)) });
            status.Children.Add(new Shapes.Ellipse { Width = 5, Height = 5, Margin = new Thickness(3, 0, 8, 0), Fill = new SolidColorBrush(Color.FromRgb(0x00, 0x91, 0xDB)), VerticalAlignment = VerticalAlignment.Center });
        }
        // The mic icon and its colour switch together: red mic-off when muted, green mic
        // otherwise.
        var micIcon = new BrivoDor.UI.InClassIcon { Icon = p.MicMuted ? "mic-off" : "mic", Width = 16, Height = 16, Foreground = new SolidColorBrush(p.MicMuted ? Color.FromRgb(0xDE, 0x5A, 0x4B) : Color.FromRgb(0x12, 0xA5, 0x94)) };
        status.Children.Add(micIcon);
        Grid.SetColumn(status, 2);
        row.Children.Add(status);
        var item = new ListBoxItem
        {
            Content = row, Tag = new MemberRowRef(p.Identity, nameText, subText, micIcon),
            Padding = new Thickness(4, 0, 4, 0), HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
        };
        item.ContextMenu = BuildMemberMenu(p);
        // Click-to-pin is wired only while sharing and only for camera-on members. Marking the
        // event handled stops the click from bubbling further up.
        if (IsSharing && CameraIntent(p))
        {
            // 视频区成员:点行直接把他加入 / 移出视频区,不必经右键菜单
            item.Cursor = System.Windows.Input.Cursors.Hand;
            item.ToolTip = _sharePinned.Contains(p.Identity) ? "点击移出视频区" : "点击加入视频区";
            item.MouseLeftButtonUp += (_, e) => { ToggleSharePin(p); e.Handled = true; };
        }
        MembersList.Items.Add(item);
    }

    static Border? BuildDeviceBadge(ParticipantDevice device)
    {
        // A badge is returned only when there is an icon name and a non-blank label; otherwise the
        // row omits it.
        var iconName = device?.Icon;
        // 灰标签 + 灰标题(不带颜色做主语义):悬停用 Tooltip 看解释;
        // 单行严控窄度,避免挤压名字
        if (iconName is null || string.IsNullOrWhiteSpace(device!.Label))
            return null;
        var body = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(new BrivoDor.UI.InClassIcon
        {
            Icon = iconName, Width = 10, Height = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x71, 0x86)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        body.Children.Add(new TextBlock
        {
            Text = device.Label, FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x71, 0x86)),
            Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        var badge = new Border
        {
            Tag = "device-badge",
            Height = 16, CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 0, 5, 0),
            Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF8)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = body,
        };
        // The tooltip shows Detail, falling back to Label when Detail is blank.
        badge.ToolTip = string.IsNullOrWhiteSpace(device.Detail) ? device.Label : device.Detail;
        return badge;
    }

    // ---- 视频区选人(本地) ----
    void ToggleSharePin(MeetingLiveKitEngine.ParticipantInfo p)
    {
        // When every camera-on member fits in the dock there is nothing to choose. For example,
        // with a cap of 4 and 3 cameras on, the click does nothing.
        var cap = MaxDockTiles();
        var cameraOn = Humans.Where(CameraIntent).ToList();
        if (cameraOn.Count <= cap)
        {
            return; // 人少不用选,点行无效
        }
        if (!CameraIntent(p))
        {
            Toast("该成员未开启视频");
            return;
        }
        // Remove returning true means the member was already pinned, so the click unpins them and
        // goes straight to the rebuild.
        if (!_sharePinned.Remove(p.Identity))
        {
            // When the pinned set is full, one pinned member is evicted: the camera-on member with
            // the greatest CamAt. Pinned ids that no longer match a camera-on member are skipped,
            // and if none match, nothing is removed before the add.
            if (_sharePinned.Count >= cap)
            {
                var oldest = _sharePinned.Select(id => cameraOn.FirstOrDefault(x => x.Identity == id))
                    .Where(x => x is not null).OrderByDescending(x => x!.CamAt).FirstOrDefault();
                if (oldest is not null)
                {
                    _sharePinned.Remove(oldest.Identity);
                }
            }
            _sharePinned.Add(p.Identity);
            Toast(p.Standby ? "该成员已开摄像头，正在连接视频" : "已加入视频区");
        }
        // The dock is rebuilt first so that the visibility report reflects the new pin set.
        RebuildShareDock();
        ReportVisibilitySoon();
    }

    /// <summary>
    /// The colour comes from a multiply-by-31 string hash that wraps on overflow, so the same name
    /// always maps to the same colour. A null name hashes to 0 and picks the first entry; "A" (65)
    /// with an eight-colour palette gives 65 % 8 = 1, the second entry.
    /// </summary>
    static Brush AvatarBrush(string? name)
    {
        uint h = 0;
        var s = name ?? "";
        for (var i = 0; i < s.Length; i++)
            h = unchecked(h * 31 + s[i]);
        return new SolidColorBrush(AvatarPalette[h % (uint)AvatarPalette.Length]);
    }

    /// <summary>
    /// The participant's own device info wins; for the local user the device from the join data
    /// fills the gap.
    /// </summary>
    ParticipantDevice? DeviceOf(MeetingLiveKitEngine.ParticipantInfo p) =>
        p.Device ?? (p.IsLocal ? _join.Device : null);

    /// <summary>
    /// Parts are joined with " · ", and the camera part is always added, so the text is never
    /// empty. For example, a muted local user with the camera off gets "我 · 已静音 · 摄像头已关". The local
    /// user sees "我" in place of a role label.
    /// </summary>
    string MemberStatus(MeetingLiveKitEngine.ParticipantInfo p, string role)
    {
        var parts = new List<string>();
        if (p.IsLocal)
            parts.Add("我");
        else if (role == "host")
            parts.Add("主持人");
        else if (role == "admin")
            parts.Add("管理员");
        if (p.Hand)
            parts.Add("已举手");
        if (p.IsSpeaking)
            parts.Add("正在讲话");
        if (p.MicMuted)
            parts.Add("已静音");
        parts.Add(!CameraIntent(p) ? "摄像头已关" : p.Standby ? "视频开 · 待连接" : "视频已开");
        return string.Join(" · ", parts);
    }

    ContextMenu? BuildMemberMenu(MeetingLiveKitEngine.ParticipantInfo p)
    {
        // A non-null menu is always returned. A remote member the caller may not manage gets an
        // empty one.
        var menu = new ContextMenu();
        if (p.IsLocal)
        {
            menu.Items.Add(MenuItem("修改我的名字", () => PromptRenameSelf()));
            return menu;
        }
        var targetRole = _rolePolicy?.RoleOf(p.UserId) ?? "participant";
        // Management is allowed only for a manager acting on a non-host target. Admin targets are
        // manageable only by the creator.
        if (IsManager && targetRole != "host" && (targetRole != "admin" || IsCreator))
        {
            // 互动管控一律"请求"口径,与全局静音精神一致 — 命令对方自动开/关是反模式
            if (p.MicMuted)
                menu.Items.Add(MenuItem("请求解除静音", () => MemberAction("request_unmute", p)));
            else
                menu.Items.Add(MenuItem("静音", () => MemberAction("mute_mic", p)));
            // This item toggles on HasCamera rather than CameraIntent, so it follows the actual
            // camera state.
            menu.Items.Add(MenuItem(p.HasCamera ? "关闭摄像头" : "开启摄像头", () => MemberAction(p.HasCamera ? "camera_off" : "camera_on", p)));
            menu.Items.Add(MenuItem("修改昵称", () => PromptRenameMember(p)));
            if (p.HasScreen)
                menu.Items.Add(MenuItem("停止其共享", () => MemberAction("stop_share", p)));
            if (IsCreator && targetRole == "admin")
                menu.Items.Add(MenuItem("撤销管理员", () => MemberAction("revoke_admin", p)));
            if (IsCreator && targetRole == "participant")
                menu.Items.Add(MenuItem("设为管理员", () => MemberAction("make_admin", p)));
            // Only the creator can transfer the host role, and that works for any manageable
            // target, admin or participant.
            if (IsCreator)
                menu.Items.Add(MenuItem("移交主持人", () => MemberAction("transfer_creator", p)));
            menu.Items.Add(MenuItem("移出会议", () => MemberAction("remove", p)));
        }
        return menu;
    }

    /// <summary>
    /// The helper wraps an Action as a Click handler, so callers can build items inline.
    /// </summary>
    static MenuItem MenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Being async void, this method must catch everything itself. Any failure is reported with the
    /// action name and shown as a toast rather than escaping.
    /// </summary>
    async void MemberAction(string action, MeetingLiveKitEngine.ParticipantInfo target)
    {
        try
        {
            await MeetingApi.MemberActionAsync(_join.Meeting.MeetingNo, _join.Token, action, target.Identity);
            Toast("操作已提交");
        }
        catch (Exception ex)
        {
            ErrorReporter.ReportError("other", "会议成员操作失败", ex, "meeting", new Dictionary<string, string> { ["action"] = action });
            Toast("操作失败:" + ex.Message);
        }
    }

    /// <summary>
    /// The floating path shows a topmost, centred, capture-excluded dialog; otherwise the dialog is
    /// a modal owned by this window. Either way, DialogResult is read after it closes.
    /// </summary>
    void PromptRenameSelf(bool floating = false)
    {
        var dialog = new MeetingTextInputWindow("修改我的名字", _localName);
        if (floating)
        {
            ShowFloatingDialog(dialog);
        }
        else
        {
            dialog.Owner = this;
            dialog.ShowDialog();
        }
        if (dialog.DialogResult != true)
        {
            return;
        }
        // A blank name after trimming is ignored. A valid one updates _localName, renames in the
        // engine if connected, saves the profile without awaiting it, then refreshes the
        // spotlight.
        var name = dialog.Value.Trim();
        if (name.Length == 0)
        {
            return;
        }
        _localName = name;
        _engine?.RenameSelfAsync(name);
        _ = MeetingApi.UpdateProfileAsync(MeetingAccountStore.Token, name);
        UpdateSpotlight();
    }

    /// <summary>
    /// While sharing locally, a visible annotation overlay is preferred, then the visible share
    /// brackets; in all other cases this window is returned.
    /// </summary>
    Window ShareDialogHost()
    {
        if (_localSharing)
        {
            if (_annotOverlay is { IsVisible: true })
            {
                return _annotOverlay;
            }
            if (_shareBrackets is { IsVisible: true })
            {
                return _shareBrackets;
            }
        }
        return this;
    }

    void ShowFloatingDialog(Window dialog)
    {
        // Centre-screen and Topmost keep the dialog reachable without an owner window. Capture
        // exclusion must be set up before ShowDialog, because the handle is created while the
        // dialog is being shown.
        dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Topmost = true;
        ExcludeDialogFromCapture(dialog);
        dialog.ShowDialog();
    }

    static void ExcludeDialogFromCapture(Window dialog)
    {
        // The window handle exists only from SourceInitialized onward, so the exclusion is applied
        // there. Failures are only logged and never block the dialog.
        dialog.SourceInitialized += (_, _) =>
        {
            try
            {
                var hwnd = new WindowInteropHelper(dialog).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    if (!NordeLix.Win32.TryExcludeFromCapture(hwnd))
                    {
                        NordeLix.NordeLixLog.D("meeting dialog: WDA 排除失败(分层窗,Win10<24H2?)");
                    }
                }
            }
            catch (Exception ex)
            {
                NordeLix.NordeLixLog.D("meeting dialog: WDA 排除失败 " + ex.Message);
            }
        };
    }

    void PromptRenameMember(MeetingLiveKitEngine.ParticipantInfo target)
    {
        // The dialog is prefilled with the member's current display name.
        var dialog = new MeetingTextInputWindow("修改成员昵称", DisplayName(target)) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        var name = dialog.Value.Trim();
        if (name.Length == 0)
            return;
        // The rename is sent as a server-side "rename" member action carrying the new name, and it
        // is not awaited.
        _ = MeetingApi.MemberActionAsync(_join.Meeting.MeetingNo, _join.Token, "rename", target.Identity, name);
    }

    void OnCopyMeetingNoClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The visible meeting number is copied. Clipboard errors are shown as a toast instead
            // of being thrown.
            Clipboard.SetText(_join.Meeting.DisplayNo);
            Toast("会议号已复制");
        }
        catch (Exception ex)
        {
            Toast("复制失败:" + ex.Message);
        }
    }

    void OnInviteClick(object sender, RoutedEventArgs e)
    {
        var meetingNo = _join.Meeting.MeetingNo;
        // The invite dialog gets the meeting number and the web join URL built from it.
        var dialog = new MeetingInviteWindow(meetingNo, MeetingApi.WebUrl(meetingNo));
        // While sharing or minimized, the invite opens as a floating dialog instead of one owned
        // by this window.
        if (_localSharing || WindowState == WindowState.Minimized)
        {
            ShowFloatingDialog(dialog);
        }
        else
        {
            dialog.Owner = this;
            dialog.ShowDialog();
        }
    }

    void ActivateRoom()
    {
        // A minimized window is restored first, so Show and Activate bring it up visibly.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Activate();
    }
}
