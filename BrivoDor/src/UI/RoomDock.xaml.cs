/*
 * Lays out one bottom control bar in two shapes, meeting and classroom, and turns each button
 * click into a parameterless event for the host. ApplyMode runs on construction and on every real
 * change of Mode. It reorders the cells, resizes them, relabels buttons and shows or hides the
 * hand and members cells. Entering classroom mode for the first time builds the "more" context
 * menu. Until then, the menu setters do nothing. The chat cell carries several unread markers, and
 * SetUnreadBadge chooses among them by mode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using TextBox = System.Windows.Controls.TextBox;

namespace BrivoDor.UI;

/// <summary>进会 / 课堂两个模式共用一块控制坞：
/// 进会形态高度随内容、格子定宽；
/// 课堂形态是固定高度的胶囊、格子自适应宽度，"更多"弹出坞自己的菜单。</summary>
public partial class RoomDock : UserControl
{
    public event Action? MicClicked;
    public event Action? CameraClicked;
    public event Action? ShareClicked;
    public event Action? AnnotateClicked;
    public event Action? HandClicked;
    public event Action? MessagesClicked;
    public event Action? MembersClicked;
    public event Action? MoreClicked;
    public event Action? LeaveClicked;
    public event Action? SettingsRequested;
    /// <summary>虚拟背景选了某个预设（id、名称见 VirtualBackgroundPrefs.Presets）。</summary>
    public event Action<string, string>? VirtualBgPicked;
    /// <summary>更多菜单里点了"邀请"。</summary>
    public event Action? InviteRequested;
    /// <summary>更多菜单里点了"切换摄像头"。</summary>
    public event Action? SwitchCameraRequested;
    /// <summary>更多菜单里点了"成员"。</summary>
    public event Action? MembersRequested;
    /// <summary>课堂更多菜单里点了"允许参会者标注"。</summary>
    public event Action? AllowAnnotationRequested;

    /// <summary>
    /// This holds the enum's default value until Mode is assigned. ApplyMode reads it directly.
    /// </summary>
    private RoomShellMode _mode;
    private ContextMenu? _moreMenu;
    private MenuItem? _moreMembers;
    private MenuItem? _moreVirtualBg;
    private MenuItem? _moreInvite;
    private MenuItem? _moreAllowAnnotation;
    private MenuItem? _moreSwitchCamera;

    /// <summary>
    /// Each access builds a new array. The Separator is not a cell, so the layout loops leave its
    /// margins alone.
    /// </summary>
    private StackPanel[] Cells => new[] { MicCell, CameraCell, ShareCell, AnnotateCell, HandCell, MessagesCell, MembersCell, MoreCell, LeaveCell };

    public RoomDock()
    {
        InitializeComponent();
        // 课堂坞是胶囊形的，圆角随高度走，固定成一个数没法保证两头都是半圆
        Dock.SizeChanged += (_, _) => Dock.CornerRadius = new CornerRadius(Math.Max(0, Dock.ActualHeight / 2));
        // This call is required because the Mode setter returns early when the value is unchanged.
        // Without it, the initial default mode would never be laid out.
        ApplyMode();
    }

    /// <summary>进会 / 课堂形态。</summary>
    public RoomShellMode Mode
    {
        get => _mode;
        set
        {
            // The equality check keeps repeated assignments from re-running the relabelling and
            // reordering.
            if (_mode == value) return;
            _mode = value;
            ApplyMode();
        }
    }

    public bool IsClassroom => _mode == RoomShellMode.Classroom;

    /// <summary>坞本体。</summary>
    public Border DockPanel => Dock;

    /// <summary>格子所在的 StackPanel。</summary>
    public StackPanel CellPanel => CellStack;

    // ===== 角色能力 =====
    public void ApplyClassCapabilities(BrivoDor.Meeting.RoomCapabilities caps, RoomFeatures? features = null)
    {
        // 没有标注能力（或标注转发关闭）时连格子一起收起
        AnnotateCell.Visibility = caps.Annotation && (features?.AnnotationRelay ?? true)
            ? Visibility.Visible : Visibility.Collapsed;
        // Sharing stays visible whatever the capabilities are. Only the annotation cell depends on
        // caps.Annotation and the AnnotationRelay flag, and a null features object counts as relay
        // on.
        ShareCell.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Take the XAML order Mic, Camera, Share, Annotate, Hand, Messages, Members. After Messages is
    /// removed, Hand sits at index 4. Classroom inserts Messages at 4, before Hand, and meeting
    /// inserts it at 5, after Hand. Removing first means repeated calls never add the cell twice.
    /// </summary>
    private void ApplyCellOrder()
    {
        // 课堂形态：消息格排在举手格前面；
        // 会议形态：排在举手格后面。每次切换都摆一次，幂等。
        CellStack.Children.Remove(MessagesCell);
        int anchor = CellStack.Children.IndexOf(HandCell);
        // If HandCell is not in the stack, the method returns with MessagesCell already removed.
        if (anchor < 0) return;
        CellStack.Children.Insert(IsClassroom ? anchor : anchor + 1, MessagesCell);
    }

    private void ApplyMode()
    {
        ApplyCellOrder();
        // Each branch rewrites the same set of sizes, margins and texts, so switching back and
        // forth does not depend on the previous mode.
        if (_mode == RoomShellMode.Classroom)
        {
            // 课堂：固定高度的浮动胶囊
            Dock.Height = 78;
            Dock.Padding = new Thickness(10, 0, 10, 0);
            Dock.Margin = new Thickness(0, 0, 0, 14);
            // 宽度清成 NaN 让格子按内容分宽；StackPanel 横排没有 ColumnGap，用右外边距留白。
            foreach (var c in Cells)
            {
                // A NaN width means Auto, so each cell sizes to its content. The 16-unit right
                // margin stands in for the missing gap between cells.
                c.Width = double.NaN;
                c.Margin = new Thickness(0, 0, 16, 0);
            }
            // The leave cell is last in the row, so it drops the trailing gap that the loop gave
            // every cell.
            LeaveCell.Margin = new Thickness(0);
            Separator.Margin = new Thickness(0, 0, 14, 0);
            Separator.Height = 36;
            foreach (var t in new[] { MicLabel, CameraLabel, ShareLabel, AnnotateLabel, HandLabel, MessagesLabel, MembersLabel, LeaveLabel })
                t.Margin = new Thickness(0, 3, 0, 0);
            ShareLabel.Text = "共享屏幕";
            ShareButton.Content = "共享屏幕";
            CameraButton.Content = "打开摄像头";
            CameraButton.Tag = "cam-off";
            MessagesLabel.Text = "消息";
            MessagesButton.Content = "消息";
            // The hand cell shows only in classroom mode. The meeting branch collapses it again.
            HandCell.Visibility = (Visibility.Visible);
            LeaveLabel.Text = "离开";
            LeaveButton.Content = "离开";
            // The members cell is visible only in classroom mode.
            MembersCell.Visibility = (Visibility.Visible);
            // 课堂形态不挂消息数字徽章和面板小点，未读只用 ChatUnreadDot 表示（见 SetUnreadBadge）。
            MessagesBadge.Visibility = Visibility.Collapsed;
            MessagesDot.Visibility = Visibility.Collapsed;
            // 坞是常驻控件，菜单实例只建一次。
            EnsureMoreMenu();
        }
        else
        {
            // 进会：高度随内容、格子定宽
            Dock.Height = double.NaN;
            Dock.Padding = new Thickness(10, 6, 10, 6);
            Dock.Margin = new Thickness(0, 0, 0, 18);
            foreach (var c in Cells) { c.Width = 78; c.Margin = new Thickness(0); }
            Separator.Margin = new Thickness(8, 12, 8, 12);
            foreach (var t in new[] { MicLabel, CameraLabel, ShareLabel, AnnotateLabel, HandLabel, MessagesLabel, MembersLabel, LeaveLabel })
                t.Margin = new Thickness(0, 4, 0, 0);
            ShareLabel.Text = "共享";
            ShareButton.Content = "屏幕共享";
            CameraButton.Content = "关闭摄像头";
            CameraButton.Tag = "cam";
            // Collapsing the hand and members cells here undoes the classroom branch.
            HandCell.Visibility = (Visibility.Collapsed);
            MessagesLabel.Text = "聊天";
            MessagesButton.Content = "聊天";
            LeaveLabel.Text = "结束";
            LeaveButton.Content = "结束";
            MembersCell.Visibility = (Visibility.Collapsed);
        }
    }

    // ===== "更多"菜单 =====

    private void EnsureMoreMenu()
    {
        // The menu is built only once. Later entries into classroom mode reuse the same instance
        // and the item fields kept below.
        if (_moreMenu != null) return;
        _moreMenu = new ContextMenu { Background = new SolidColorBrush(Color.FromRgb(247, 247, 247)) };
        var settingsItem = new MenuItem { Header = "设置" };
        settingsItem.Click += (_, _) => SettingsRequested?.Invoke();
        _moreMembers = new MenuItem { Header = "成员" };
        _moreMembers.Click += (_, _) => MembersRequested?.Invoke();
        _moreInvite = new MenuItem { Header = "邀请" };
        _moreInvite.Click += (_, _) => InviteRequested?.Invoke();
        // Because the item is checkable, WPF toggles its tick on click. The click handler only
        // raises the event, and the host can set the real state through SetAllowAnnotationChecked.
        _moreAllowAnnotation = new MenuItem { Header = "允许参会者标注", IsCheckable = true };
        _moreAllowAnnotation.Click += (_, _) => AllowAnnotationRequested?.Invoke();
        _moreVirtualBg = new MenuItem { Header = "虚拟背景" };
        // Each preset becomes a checkable item whose Tag holds the id. SyncVirtualBgChecks
        // compares that Tag against _virtualBg.
        foreach (var (id, name) in VirtualBackgroundPrefs.Presets)
        {
            var item = new MenuItem { Header = name, Tag = id, IsCheckable = true };
            item.Click += (_, _) =>
            {
                // The choice is stored before syncing. Re-clicking the selected preset lets WPF
                // untick it, and the sync then ticks it again, so exactly the matching item stays
                // checked.
                _virtualBg = id;
                SyncVirtualBgChecks();
                VirtualBgPicked?.Invoke(id, name);
            };
            _moreVirtualBg.Items.Add(item);
        }
        _moreSwitchCamera = new MenuItem { Header = "切换摄像头" };
        _moreSwitchCamera.Click += (_, _) => SwitchCameraRequested?.Invoke();
        // Items appear in the order they are added: members, settings, invite, allow annotation,
        // virtual background, switch camera.
        _moreMenu.Items.Add(_moreMembers);
        _moreMenu.Items.Add(settingsItem);
        _moreMenu.Items.Add(_moreInvite);
        _moreMenu.Items.Add(_moreAllowAnnotation);
        _moreMenu.Items.Add(_moreVirtualBg);
        _moreMenu.Items.Add(_moreSwitchCamera);
        // Re-syncing on every open keeps the ticks in line with _virtualBg after a SetVirtualBg
        // call made while the menu was closed.
        _moreMenu.Opened += (_, _) => SyncVirtualBgChecks();
    }

    /// <summary>更多菜单里"允许参会者标注"的显示开关。</summary>
    public void SetAllowAnnotationVisible(bool visible)
    {
        // This and the three setters below do nothing before the menu exists, and the value is not
        // stored. They have to be called again after the first switch into classroom mode.
        if (_moreAllowAnnotation == null) return;
        _moreAllowAnnotation.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetAllowAnnotationChecked(bool on)
    {
        if (_moreAllowAnnotation == null) return;
        _moreAllowAnnotation.IsChecked = on;
    }

    public void SetSwitchCameraVisible(bool visible)
    {
        if (_moreSwitchCamera == null) return;
        _moreSwitchCamera.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetVirtualBgVisible(bool visible)
    {
        if (_moreVirtualBg == null) return;
        _moreVirtualBg.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>更多菜单里"邀请"入口的显示开关。</summary>
    public void SetInviteAvailable(bool available)
    {
        if (_moreInvite == null) return;
        _moreInvite.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>当前选中的虚拟背景，用来同步菜单里的勾选。</summary>
    private string _virtualBg = "off";

    public void SetVirtualBg(string id)
    {
        // The id is stored even when the menu is not built yet, so the ticks are correct once it
        // opens.
        _virtualBg = VirtualBackgroundPrefs.Normalize(id);
        SyncVirtualBgChecks();
    }

    private void SyncVirtualBgChecks()
    {
        if (_moreVirtualBg == null) return;
        foreach (var obj in _moreVirtualBg.Items)
            if (obj is MenuItem mi)
                mi.IsChecked = string.Equals(mi.Tag as string, _virtualBg, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>消息未读提示：
    /// - 课堂：只挂 ChatUnreadDot（有未读且面板没开时显示）。
    /// - 会议：数字徽章（有未读才显示），面板打开时显示小点。</summary>
    public void SetUnreadBadge(int unread, bool panelOpen)
    {
        // Classroom mode uses only ChatUnreadDot. The dot shows only while there are unread
        // messages and the panel is closed.
        if (IsClassroom)
        {
            ChatUnreadDot.Visibility = unread > 0 && !panelOpen ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        if (unread > 0 && !panelOpen)
        {
            MessagesBadge.Visibility = Visibility.Visible;
            MessagesDot.Visibility = Visibility.Collapsed;
            // Example: 150 unread shows "99+" with wider padding, 12 shows "12" with padding 5,
            // and 7 shows "7" with padding 4.
            MessagesBadgeText.Text = unread > 99 ? "99+" : unread.ToString();
            MessagesBadge.Padding = unread > 9 ? new Thickness(5, 0, 5, 0) : new Thickness(4, 0, 4, 0);
        }
        else
        {
            MessagesBadge.Visibility = Visibility.Collapsed;
            // With nothing unread, or with the panel open, the badge hides. The small dot then
            // marks only that the panel is open.
            MessagesDot.Visibility = panelOpen ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>主操作钮（离开 / 结束）的文字，按钮和说明文字一起改。</summary>
    public void SetDangerLabel(string text)
    {
        // This overrides the leave text that ApplyMode sets. The next mode switch rewrites it.
        LeaveButton.Content = text;
        LeaveLabel.Text = text;
    }

    public void SetChatActive(bool active)
        => MessagesPanelDot.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

    public void SetMembersActive(bool active)
        => MembersPanelDot.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

    private void OnMicClick(object sender, RoutedEventArgs e) => MicClicked?.Invoke();
    private void OnCameraClick(object sender, RoutedEventArgs e) => CameraClicked?.Invoke();
    private void OnShareClick(object sender, RoutedEventArgs e) => ShareClicked?.Invoke();
    private void OnAnnotateClick(object sender, RoutedEventArgs e) => AnnotateClicked?.Invoke();
    private void OnHandClick(object sender, RoutedEventArgs e) => HandClicked?.Invoke();
    private void OnMessagesClick(object sender, RoutedEventArgs e) => MessagesClicked?.Invoke();
    private void OnMembersClick(object sender, RoutedEventArgs e) => MembersClicked?.Invoke();
    private void OnLeaveClick(object sender, RoutedEventArgs e) => LeaveClicked?.Invoke();
    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        // 课堂形态弹坞自己的菜单，会议形态交给外面处理
        if (IsClassroom && _moreMenu != null)
        {
            // Anchoring to MoreButton makes the menu open next to the button instead of at the
            // mouse position.
            _moreMenu.PlacementTarget = MoreButton;
            _moreMenu.IsOpen = true;
            return;
        }
        // In meeting mode the menu built earlier is ignored, and the host handles "more" through
        // MoreClicked.
        MoreClicked?.Invoke();
    }
}
