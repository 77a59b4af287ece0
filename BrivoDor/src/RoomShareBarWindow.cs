/*
 * Builds a borderless, topmost bar that does not take focus when shown. The constructor creates
 * the bar's cells once, based on Options, and the host then drives their text, icon tags and
 * highlight states through the public setters. Every cell is built by AddCell or AddMoreCell,
 * which record it in _cells so that SetCompact can restyle all of them in one pass. When content
 * or size changes, ReMeasure sizes the window to the panel's desired size, and ApplyRegion clips
 * the native window to a rounded rectangle in device pixels. User actions leave the bar only
 * through its events, and Detach clears all of them at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using NordeLix;
using BrivoDor.UI;

// 教室外部停靠条：课中唯一导航栏。它先于全屏共享创建，所以共享者本机本应能看到
// 这条控制条。用 WDA_EXCLUDEFROMCAPTURE 把它排除在屏幕捕获之外，
// 本机截到的共享流里就没有自己的工具条。

namespace BrivoDor;

public sealed class RoomShareBarWindow : Window
{
    /// <summary>
    /// Choices fixed at construction. The three Hand* flags place the hand cell in exactly one
    /// slot: before chat, between chat and members, or after members. HandBeforeChat takes
    /// precedence over HandBeforeMembers.
    /// </summary>
    public sealed record Options(
        bool ChatEntry = false,
        string ChatLabel = "消息",
        bool MembersEntry = false,
        bool MoreEntry = false,
        bool HandEntry = false,
        bool HandInitiallyHidden = false,
        bool HandBeforeChat = true,
        bool HandBeforeMembers = false,
        string HandLabel = "举手",
        bool MoreOpensMenu = false,
        bool ShowSwitchCameraInMenu = false,
        bool ShowVirtualBgInMenu = false,
        bool ShowInviteInMenu = false,
        string LeaveLabel = "结束",
        string InitialShareLabel = "共享屏幕");

    private DockButton _micBtn = null!;
    private DockButton _cameraBtn = null!;
    private DockButton _shareBtn = null!;
    private DockButton _annotBtn = null!;
    private DockButton? _chatBtn;
    private DockButton? _membersBtn;
    private DockButton? _handBtn;
    /// <summary>
    /// The hand button's whole cell, kept so that the setters can collapse or show the button and
    /// its label together.
    /// </summary>
    private StackPanel? _handCell;
    private DockButton? _moreBtn;
    private DockButton _leaveBtn = null!;
    private TextBlock _shareLabel = null!;
    private TextBlock _annotLabel = null!;
    private TextBlock? _handLabel;
    private TextBlock _leaveLabel = null!;
    /// <summary>
    /// Dots that exist only when the chat or members cell was built. Every setter that uses them
    /// checks for null first.
    /// </summary>
    private Ellipse? _chatUnreadDot;
    private Ellipse? _chatPanelDot;
    private Ellipse? _membersPanelDot;
    private MenuItem? _moreSwitchCamera, _moreVirtualBg, _moreInvite;
    /// <summary>
    /// Remembered so that the boolean SyncStates keeps the annotation highlight instead of
    /// resetting it.
    /// </summary>
    private bool _annotActive;
    /// <summary>
    /// Read by SetChatUnread, so an unread signal that arrives while the chat panel is open does
    /// not show the red dot.
    /// </summary>
    private bool _chatActive;
    private bool _membersActive;
    /// <summary>
    /// The preset id that the menu's check marks are compared against, ignoring case.
    /// </summary>
    private string _virtualBg = "off";
    private bool _compact;
    private bool _mini;
    private Border _panel = null!;
    private Border _separator = null!;
    /// <summary>
    /// Every cell in creation order, which is also left-to-right order. SetCompact and
    /// SetAnnotateHidden walk this list.
    /// </summary>
    private readonly List<Cell> _cells = new();

    private readonly Options _options;

    public event Action? MicToggled, CameraToggled, SwitchRequested, ShareToggled,
        AnnotateToggled, ChatClicked, MembersClicked, HandClicked, HandToggled,
        SettingsClicked, MoreClicked, UserDragged, BarResized, InviteRequested, LeaveClicked;
    public event Action<string, string>? VirtualBgPicked;

    public RoomShareBarWindow(Options? options = null)
    {
        _options = options ?? new Options();
        WindowStyle = WindowStyle.None;
        // With no per-pixel alpha, the rounded outline comes only from the window region set in
        // ApplyRegion.
        AllowsTransparency = false;
        Background = new SolidColorBrush(Color.FromRgb(10, 25, 39));
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
        // 工具条自身必须可点击，否则用户拿什么结束课？
        IsHitTestVisible = true;

        SourceInitialized += (_, _) =>
        {
            // The window handle exists from SourceInitialized onward. The capture-exclusion result
            // is only logged, so the bar still shows if it fails.
            var ok = Win32.TryExcludeFromCapture(new WindowInteropHelper(this).Handle);
            NordeLixLog.D($"share bar: WDA 排除 {(ok ? "OK" : "FAIL")}");
            // 只有形状，没有位置——这一步不依赖窗口坐标，所以可以提前到 Loaded 之前。
            ApplyRegion();
        };
        // Measures again once layout resources are applied, since the first ReMeasure in the
        // constructor runs before the window is loaded.
        Loaded += (_, _) => ReMeasure();
        SizeChanged += (_, e) =>
        {
            // Only width changes of at least half a device-independent pixel raise BarResized. A
            // change from 600 to 600.3 wide, or a height-only change, is ignored.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 0.5) return;
            BarResized?.Invoke();
        };

        var panel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 10, 25, 39)),
            BorderBrush = ClassroomUiMetrics.Brush("CtrlCircleBorder", "#29B4CDDE"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(39),
            Padding = new Thickness(16, 0, 16, 0),
            Height = 78,
        };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _panel = panel;

        // These initial mic and camera texts are replaced almost immediately by the SyncStates
        // call at the end of the constructor.
        _micBtn = AddCell(stack, "静音麦克风", "mic", "麦克风", () => MicToggled?.Invoke());
        _cameraBtn = AddCell(stack, "打开摄像头", "cam-off", "摄像头", () => CameraToggled?.Invoke());
        _shareBtn = AddCell(stack, _options.InitialShareLabel, "share", _options.InitialShareLabel, () => ShareToggled?.Invoke(),
            out _shareLabel);
        _annotBtn = AddCell(stack, "标注", "pen", "标注", () => AnnotateToggled?.Invoke(), out _annotLabel);
        // Each of the three hand conditions excludes the others, so AddHandCell runs at most once.
        if (_options.HandEntry && _options.HandBeforeChat) AddHandCell(stack);
        if (_options.ChatEntry) _chatBtn = AddCell(stack, _options.ChatLabel, "chat", _options.ChatLabel, () => ChatClicked?.Invoke(), badge: true);
        if (_options.HandEntry && !_options.HandBeforeChat && _options.HandBeforeMembers) AddHandCell(stack);
        if (_options.MembersEntry) _membersBtn = AddCell(stack, "成员", "users", "成员", () => MembersClicked?.Invoke(), membersBadge: true);
        if (_options.HandEntry && !_options.HandBeforeChat && !_options.HandBeforeMembers) AddHandCell(stack);
        if (_options.MoreEntry) _moreBtn = AddMoreCell(stack);

        // A thin vertical divider that always sits just before the leave cell. SetCompact resizes
        // it together with the cells.
        _separator = new Border
        {
            Width = 1, Height = 36,
            Background = new SolidColorBrush(Color.FromArgb(0x1F, 255, 255, 255)),
            Margin = new Thickness(0, 0, 14, 0),
            SnapsToDevicePixels = true,
        };
        stack.Children.Add(_separator);
        // last: true drops the right margin, so the bar's padding alone sets the space after the
        // leave button.
        _leaveBtn = AddCell(stack, _options.LeaveLabel, "end", _options.LeaveLabel, () => LeaveClicked?.Invoke(), out _leaveLabel, danger: true, last: true);

        panel.Child = stack;
        Content = panel;
        panel.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            DragMove();  // 阻塞至松手；返回就是落点，先报准确位置，对齐动作才不抢跑
            UserDragged?.Invoke();
        };
        // At this point there is no window handle yet, so ApplyRegion returns early. Only Width
        // and Height are set now.
        ReMeasure();
        // Starts in the sharing state, so the share button shows the stop-share text and icon from
        // the start.
        SyncStates(muted: true, cameraOn: false, sharing: true);
    }

    /// <summary>
    /// Relies on AddCell appending the new cell as the last child of stack, which is why the cell
    /// is read back by index right after the call.
    /// </summary>
    private void AddHandCell(StackPanel stack)
    {
        _handBtn = AddCell(stack, _options.HandLabel, "hand", _options.HandLabel,
            () => { HandClicked?.Invoke(); HandToggled?.Invoke(); }, out _handLabel);
        var children = stack.Children;
        _handCell = (StackPanel)children[children.Count - 1];
        if (_options.HandInitiallyHidden) _handCell.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds one column (an icon host above a label), adds it to stack and records it in _cells.
    /// The out label lets callers keep a TextBlock they later rewrite.
    /// </summary>
    private DockButton AddCell(StackPanel stack, string content, string icon, string label, Action click,
        out TextBlock labelOut, bool danger = false, bool last = false, bool badge = false, bool membersBadge = false)
    {
        var btn = new DockButton
        {
            Content = content,
            Tag = icon,
            Style = (Style)Application.Current.FindResource("CtrlV2CircleButton"),
            IsDanger = danger,
        };
        IconChrome.SetCircleSize(btn, 44);
        IconChrome.SetIconSize(btn, 20);
        btn.Click += (_, _) => click();
        FrameworkElement iconHost = btn;
        // Badged buttons are wrapped in a Grid so the dots overlay the circle without changing the
        // cell's layout size.
        if (badge || membersBadge)
        {
            var grid = new Grid();
            grid.Children.Add(btn);
            if (membersBadge)
            {
                _membersPanelDot = ClassroomUiMetrics.CreatePanelDot(2);
                grid.Children.Add(_membersPanelDot);
            }
            if (badge)
            {
                _chatUnreadDot = CreateUnreadDot();
                _chatPanelDot = ClassroomUiMetrics.CreatePanelDot(2);
                // The panel dot is added before the unread dot, so the red unread dot draws on top
                // where they overlap.
                grid.Children.Add(_chatPanelDot);
                grid.Children.Add(_chatUnreadDot);
            }
            iconHost = grid;
        }

        var text = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = (Brush)Application.Current.FindResource("CtrlLabelFg"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0),
        };
        // 10 is the regular gap. SetCompact later rewrites this margin as 6, 8 or 10, keeping 0
        // for the last cell.
        var cell = new StackPanel { Margin = new Thickness(0, 0, last ? 0 : 10, 0) };
        cell.Children.Add(iconHost);
        cell.Children.Add(text);
        stack.Children.Add(cell);
        _cells.Add(new Cell(btn, text, cell, iconHost, last));
        labelOut = text;
        return btn;
    }

    /// <summary>
    /// Convenience overload for cells whose label is never rewritten. It discards the out
    /// TextBlock.
    /// </summary>
    private DockButton AddCell(StackPanel stack, string content, string icon, string label, Action click,
        bool danger = false, bool last = false, bool badge = false, bool membersBadge = false)
        => AddCell(stack, content, icon, label, click, out _, danger, last, badge, membersBadge);

    /// <summary>
    /// Starts collapsed and ignores hit testing, so clicks pass through to the chat button beneath
    /// it.
    /// </summary>
    private static Ellipse CreateUnreadDot() => new()
    {
        Width = 9,
        Height = 9,
        Fill = new SolidColorBrush(Color.FromRgb(240, 68, 56)),
        Stroke = new SolidColorBrush(Color.FromRgb(10, 20, 32)),
        StrokeThickness = 1.5,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, -2, -2, 0),
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Builds the "more" cell. When MoreOpensMenu is set, it owns a context menu. Otherwise a click
    /// only raises MoreClicked.
    /// </summary>
    private DockButton AddMoreCell(StackPanel stack)
    {
        var btn = new DockButton
        {
            Content = "更多",
            Tag = "more",
            Style = (Style)Application.Current.FindResource("CtrlV2CircleButton"),
        };
        IconChrome.SetCircleSize(btn, 44);
        IconChrome.SetIconSize(btn, 20);
        if (_options.MoreOpensMenu)
        {
            var menu = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF7, 0xF7)),
            };
            var settings = new MenuItem { Header = "设置" };
            settings.Click += (_, _) => SettingsClicked?.Invoke();
            _moreVirtualBg = new MenuItem { Header = "虚拟背景" };
            // One checkable item per preset. Each item's Tag holds the id later compared in
            // SyncVirtualBgChecks.
            foreach (var (id, name) in VirtualBackgroundPrefs.Presets)
            {
                var option = new MenuItem { Header = name, Tag = id, IsCheckable = true };
                // A checkable item toggles only itself on click. Setting _virtualBg and resyncing
                // leaves exactly the clicked preset checked, even if the user clicked an already
                // checked one.
                option.Click += (_, _) =>
                {
                    _virtualBg = id;
                    SyncVirtualBgChecks();
                    VirtualBgPicked?.Invoke(id, name);
                };
                _moreVirtualBg.Items.Add(option);
            }
            _moreInvite = new MenuItem { Header = "邀请" };
            _moreInvite.Click += (_, _) => InviteRequested?.Invoke();
            _moreSwitchCamera = new MenuItem { Header = "切换摄像头" };
            _moreSwitchCamera.Click += (_, _) => SwitchRequested?.Invoke();
            menu.Items.Add(settings);
            menu.Items.Add(_moreVirtualBg);
            menu.Items.Add(_moreInvite);
            menu.Items.Add(_moreSwitchCamera);
            // Resyncs on every open, so a SetVirtualBg call made while the menu was closed shows
            // up immediately.
            menu.Opened += (_, _) => SyncVirtualBgChecks();
            btn.ContextMenu = menu;
            // A ContextMenu normally opens on right-click. This handler also opens it on a left
            // click.
            btn.Click += (_, _) => menu.IsOpen = true;
            // Run after the items exist. The setters return early while the item fields are still
            // null.
            SetSwitchCameraVisible(_options.ShowSwitchCameraInMenu);
            SetVirtualBgVisible(_options.ShowVirtualBgInMenu);
            SetInviteAvailable(_options.ShowInviteInMenu);
        }
        else
        {
            btn.Click += (_, _) => MoreClicked?.Invoke();
        }
        var label = new TextBlock
        {
            Text = "更多",
            FontSize = 12,
            Foreground = (Brush)Application.Current.FindResource("CtrlLabelFg"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0),
        };
        var cell = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        cell.Children.Add(btn);
        cell.Children.Add(label);
        stack.Children.Add(cell);
        // The more button has no badge, so it serves as its own icon host. It is never last
        // because the leave cell follows it.
        _cells.Add(new Cell(btn, label, cell, btn, false));
        return btn;
    }

    public void SetMicSpeaking(bool speaking) => _micBtn.SetMicSpeaking(speaking);

    // 麦克风静音、摄像头关闭用静音态，开启时点亮；共享中、标注中点亮；结束按钮始终是危险态。
    public void SyncStates(bool muted, bool cameraOn, bool sharing)
    {
        // Content and Tag are set together, so the text and the icon stay in step for each button.
        _micBtn.Content = muted ? "取消静音" : "静音麦克风";
        _cameraBtn.Content = cameraOn ? "关闭摄像头" : "打开摄像头";
        _shareBtn.Content = sharing ? "停止共享" : "共享屏幕";

        // 每个按钮按状态换一个图标 tag。
        _micBtn.Tag = muted ? "mic-off" : "mic";
        _cameraBtn.Tag = cameraOn ? "cam" : "cam-off";
        _shareBtn.Tag = sharing ? "stopshare" : "share";
        _shareLabel.Text = sharing ? "停止共享" : "共享屏幕";
        // An unmuted mic reuses the Sharing state as its lit look. The annotate button is
        // re-applied from _annotActive, so a state refresh does not drop its highlight.
        ClassroomUiMetrics.ApplyButtonState(_micBtn,
            muted ? ClassroomUiMetrics.DockState.Off : ClassroomUiMetrics.DockState.On);
        ClassroomUiMetrics.ApplyButtonState(_cameraBtn,
            cameraOn ? ClassroomUiMetrics.DockState.On : ClassroomUiMetrics.DockState.Off);
        ClassroomUiMetrics.ApplyButtonState(_shareBtn,
            sharing ? ClassroomUiMetrics.DockState.On : ClassroomUiMetrics.DockState.Normal);
        ClassroomUiMetrics.ApplyButtonState(_annotBtn,
            _annotActive ? ClassroomUiMetrics.DockState.On : ClassroomUiMetrics.DockState.Normal);
        // Members is reset to Normal on every sync. Its panel state is shown only through the dot.
        if (_membersBtn != null)
            ClassroomUiMetrics.ApplyButtonState(_membersBtn, ClassroomUiMetrics.DockState.Normal);
        ClassroomUiMetrics.ApplyButtonState(_leaveBtn, ClassroomUiMetrics.DockState.Danger);
    }

    /// <summary>
    /// Derives icon tags by comparing the given texts with fixed strings, so any mic text other
    /// than the unmuted literal shows the plain mic icon. This overload does not call
    /// ApplyButtonState, so button highlights stay as they were.
    /// </summary>
    public void SyncStates(string micText, string cameraText, string shareText, string annotText)
    {
        _micBtn.Content = micText; _cameraBtn.Content = cameraText; _shareBtn.Content = shareText; _annotBtn.Content = annotText;
        _micBtn.Tag = micText == "取消静音" ? "mic-off" : "mic";
        _cameraBtn.Tag = cameraText == "打开摄像头" ? "cam-off" : "cam";
        _shareBtn.Tag = shareText == "停止共享" ? "stopshare" : "share";
        _shareLabel.Text = shareText == "停止共享" ? "停止共享" : "共享屏幕";
        _annotLabel.Text = annotText;
    }

    // 隐藏或恢复标注入口；格子随之左移
    public void SetAnnotateHidden(bool hidden)
    {
        // Finds the cell by button reference. Collapsing the whole column lets the following cells
        // shift left, and ReMeasure then shrinks the window to match.
        var cell = _cells.FirstOrDefault(c => c.Button == _annotBtn);
        if (cell != null) cell.Panel.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        ReMeasure();
        BarResized?.Invoke();
    }

    // available=false：当前共享方式（摄像头/媒体文件）没有画面可叠标注，入口变灰防误触；
    // active：本机正开着一块未结束的共享专属标注，入口变文案（"结束标注"）给出口。
    public void SetAnnotateState(bool available, bool active)
    {
        // Stored so that a later boolean SyncStates keeps the same highlight.
        _annotActive = active;
        _annotBtn.IsEnabled = available;
        _annotBtn.Content = active ? "结束标注" : "标注";
        _annotLabel.Text = active ? "结束标注" : "标注";
        ReMeasure();
        // A disabled button greys itself out, but the label is a separate TextBlock, so it is
        // dimmed by hand.
        _annotLabel.Opacity = available ? 1 : 0.45;
        _annotBtn.ToolTip = available ? "在自己的共享画面上标注" : "当前共享方式不支持标注";
        ClassroomUiMetrics.ApplyButtonState(_annotBtn,
            active ? ClassroomUiMetrics.DockState.On : ClassroomUiMetrics.DockState.Normal);
    }

    // 举手入口默认隐藏时，举手后才出现并以等待态显示；否则常驻，举手后文案变为“取消…”。
    public void SetHandRaised(bool raised)
    {
        if (_handBtn == null) return;
        // Example: with HandLabel "举手", a visible-by-default entry shows "取消举手" while raised. A
        // hidden-by-default entry keeps "举手" and signals the raised state through the waiting look
        // instead.
        var text = _options.HandInitiallyHidden || !raised ? _options.HandLabel : "取消" + _options.HandLabel;
        _handBtn.Content = text;
        _handBtn.Tag = "hand";
        if (_options.HandInitiallyHidden)
        {
            _handBtn.IsDanger = raised;
            ClassroomUiMetrics.ApplyButtonState(_handBtn,
                raised ? ClassroomUiMetrics.DockState.Danger : ClassroomUiMetrics.DockState.Normal);
            // The == and != operators associate left to right, so this is true only when the
            // cell's current visibility differs from raised. That avoids a needless ReMeasure.
            if (_handCell != null && _handCell.Visibility == Visibility.Visible != raised)
            {
                _handCell.Visibility = raised ? Visibility.Visible : Visibility.Collapsed;
                ReMeasure();
            }
        }
        else
        {
            _handBtn.IsDanger = false;
            if (_handLabel != null) _handLabel.Text = text;
            ClassroomUiMetrics.ApplyButtonState(_handBtn,
                raised ? ClassroomUiMetrics.DockState.On : ClassroomUiMetrics.DockState.Normal);
            // In the always-visible mode, the cell is forced visible on every call.
            if (_handCell != null) _handCell.Visibility = Visibility.Visible;
            ReMeasure();
        }
    }

    // 成员面板打开时显示面板在线点
    public void SetMembersActive(bool active)
    {
        _membersActive = active;
        // When members has no dot of its own but chat does, activating members lights the chat
        // panel dot. Deactivating leaves that dot as it is.
        if (_membersPanelDot == null && _chatPanelDot != null)
        {
            if (active) _chatPanelDot.Visibility = Visibility.Visible;  // 旧四钮回退
            return;
        }
        if (_membersPanelDot != null)
            _membersPanelDot.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
    }

    // 消息面板打开时隐藏未读红点，只显示面板在线点。
    public void SetChatActive(bool active)
    {
        _chatActive = active;
        if (_chatPanelDot != null)
            _chatPanelDot.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // Opening the chat panel clears the unread dot. Closing it does not bring the dot back; a
        // later SetChatUnread(true) must do that.
        if (active && _chatUnreadDot != null) _chatUnreadDot.Visibility = Visibility.Collapsed;
    }

    // 右上红点只表示“有新消息”；消息面板打开时不显示。
    public void SetChatUnread(bool unread)
    {
        // Shown only when there is unread content and the chat panel is closed.
        if (_chatUnreadDot != null)
            _chatUnreadDot.Visibility = unread && !_chatActive ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rewrites both the leave button's content and the separate label beneath it.
    /// </summary>
    public void SetDangerLabel(string text)
    {
        _leaveBtn.Content = text;
        _leaveLabel.Text = text;
    }

    public void SetSwitchCameraVisible(bool visible)
    {
        if (_moreSwitchCamera == null) return;
        _moreSwitchCamera.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ReMeasure();
    }

    public void SetVirtualBgVisible(bool visible)
    {
        if (_moreVirtualBg == null) return;
        _moreVirtualBg.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetVirtualBg(string id)
    {
        // The id is normalized before storage, so the case-insensitive check comparison in
        // SyncVirtualBgChecks matches a preset's Tag.
        _virtualBg = VirtualBackgroundPrefs.Normalize(id);
        SyncVirtualBgChecks();
    }

    public void SetInviteAvailable(bool available)
    {
        if (_moreInvite == null) return;
        _moreInvite.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncVirtualBgChecks()
    {
        // Does nothing when the menu was never built, that is, when MoreOpensMenu is false.
        if (_moreVirtualBg == null) return;
        foreach (var item in _moreVirtualBg.Items)
        {
            if (item is MenuItem option)
                option.IsChecked = string.Equals(option.Tag as string, _virtualBg, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Does nothing before _panel is assigned. After that, it sizes the window to the panel's
    /// natural size and re-clips it.
    /// </summary>
    private void ReMeasure()
    {
        var p = _panel;
        if (p == null) return;
        p.InvalidateMeasure();
        // An unconstrained measure returns the panel's natural size. Rounding up then keeps
        // fractional pixels from cutting off the last cell.
        p.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Width = Math.Ceiling(p.DesiredSize.Width);
        Height = Math.Ceiling(p.DesiredSize.Height);
        ApplyRegion();
    }

    // 三档：常规 44/20、紧凑 34/17、迷你 30/16（圆钮直径/图标）；迷你档隐去文字。
    public void SetCompact(bool compact, bool mini = false)
    {
        // Mini implies compact, so (false, true) is treated as (true, true) and the early return
        // compares normalized values.
        if (mini) compact = true;
        if (_compact == compact && _mini == mini) return;
        _compact = compact;
        _mini = mini;
        // Example: compact gives circle 34, icon 17, label font 11.5, height 58, padding 12, gap 8
        // and a corner radius of 29. Mini changes these to 30, 16, 42, 8 and 6 and hides the
        // labels.
        var circle = mini ? 30 : compact ? 34 : 44;
        var icon = mini ? 16 : compact ? 17 : 20;
        var tag = compact ? 11.5 : 12.0;
        var height = mini ? 42 : compact ? 58 : 78;
        var pad = mini ? 8 : compact ? 12 : 16;
        var gap = mini ? 6 : compact ? 8 : 10;
        var cellW = compact ? 38 : 44;  // 按钮宽度

        _panel.Height = height;
        _panel.Padding = new Thickness(pad, 0, pad, 0);
        _panel.CornerRadius = new CornerRadius(height / 2.0);
        foreach (var c in _cells)
        {
            IconChrome.SetCircleSize(c.Button, circle);
            IconChrome.SetIconSize(c.Button, icon);
            c.Button.Width = cellW;
            // Button height stays 44 in every size. Only the drawn circle shrinks, while cell
            // width changes between 44 and 38.
            c.Button.Height = 44;
            c.Label.FontSize = tag;
            c.Label.Visibility = mini ? Visibility.Collapsed : Visibility.Visible;
            // Compact places each label to the right of its icon. Regular and mini keep the
            // vertical column, with mini's label collapsed.
            c.Panel.Orientation = compact && !mini ? Orientation.Horizontal : Orientation.Vertical;
            c.Label.VerticalAlignment = compact && !mini ? VerticalAlignment.Center : VerticalAlignment.Top;
            c.Label.Margin = compact && !mini
                ? new Thickness(6, 0, 0, 0)
                : new Thickness(0, compact ? 2 : 3, 0, 0);
            c.Panel.Margin = new Thickness(0, 0, c.Last ? 0 : gap, 0);
            c.IconHost.InvalidateMeasure();
        }
        // The separator's right gap stays 4 more than the cell gap, so it is 14 in regular size,
        // 12 in compact and 10 in mini.
        _separator.Height = compact ? 26 : 36;
        _separator.Margin = new Thickness(0, 0, gap + 4, 0);
        ReMeasure();
        BarResized?.Invoke();
        NordeLixLog.D($"share bar: 档位 {(mini ? "Mini" : compact ? "Compact" : "Regular")} " +
                      $"window={Width:F0}x{Height:F0}");
    }

    // 物理像素坐标换算成 WPF 逻辑坐标后定位窗口。
    public void PositionPhysical(int x, int y)
    {
        // Without a presentation source, the identity matrix is used, so the coordinates are taken
        // unscaled. At 150% scaling, M11 is 1/1.5, so physical x 1500 becomes Left 1000.
        var src = PresentationSource.FromVisual(this) as HwndSource;
        var m = src?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Left = x * m.M11;
        Top = y * m.M22;
    }

    /// <summary>
    /// Example at 125% scaling with a window of 600×78: w is 750, h is 98 (97.5 rounded up), and r
    /// is Math.Round(39 × 1.25), which is 49, giving a 98-pixel ellipse that makes the ends fully
    /// round.
    /// </summary>
    private void ApplyRegion()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == System.IntPtr.Zero) return;
        var src = PresentationSource.FromVisual(this) as HwndSource;
        var m = src?.CompositionTarget?.TransformToDevice ?? Matrix.Identity;
        int w = (int)Math.Ceiling(Width * m.M11), h = (int)Math.Ceiling(Height * m.M22);
        int r = (int)Math.Round(Math.Min(Width, Height) / 2 * m.M11);
        if (w <= 0 || h <= 0) return;
        // The extra pixel on each right and bottom edge keeps the last row and column of the
        // window inside the region.
        var rgn = Win32.CreateRoundRectRgn(0, 0, w + 1, h + 1, r * 2, r * 2);
        Win32.SetWindowRgn(hwnd, rgn, true);
    }

    public void HideOverlay()
    {
        // Hides only a visible window, so repeated calls do nothing.
        if (IsVisible) Hide();
    }

    /// <summary>
    /// Clears every subscriber. VirtualBgPicked is cleared in a separate statement because its
    /// delegate type differs from the others.
    /// </summary>
    public void Detach()
    {
        MicToggled = CameraToggled = SwitchRequested = ShareToggled = AnnotateToggled = ChatClicked =
            MembersClicked = HandClicked = HandToggled = SettingsClicked = MoreClicked = UserDragged = BarResized = null;
        VirtualBgPicked = null;
        InviteRequested = LeaveClicked = null;
    }

    /// <summary>
    /// Per-cell references used to restyle in SetCompact. Last marks the cell whose right margin
    /// must stay zero.
    /// </summary>
    private sealed record Cell(DockButton Button, TextBlock Label, StackPanel Panel,
        FrameworkElement IconHost, bool Last);
}
