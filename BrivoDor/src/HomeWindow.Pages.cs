/*
 * Runs the home window, which switches between the home, replay, meetings and to-do panels and
 * keeps the rail toggles and phone tabs in step, using a guard flag so that setting them from code
 * does not trigger another switch. Each page switch starts the matching asynchronous refresh, and
 * the home page refreshes everything. The home tiles are built once in code; the responsive layout
 * resizes them whenever the root size changes by at least half a pixel. Account-store changes are
 * moved onto the UI thread, then update the greeting and avatar, enable or disable the home
 * content, and start either the post-login load or a new login gate. The quick-meeting and
 * book-meeting actions use busy flags so that only one runs at a time, and most entry points stop
 * once `_closed` is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NordeLix;
using BrivoDor.Meeting;
using BrivoDor.UI;

namespace BrivoDor;

/// <summary>
/// 主界面:加入栏、快捷磁贴、回放 / 会议 / 待办页与侧栏,随窗口尺寸响应式布局。
/// </summary>
public partial class HomeWindow : Window
{
    /// <summary>宽度不小于 1100px 且高度不小于 940px（加大屏）时整组进一步加大。</summary>
    private const double KingTierWidth = 1100;
    private const double KingTierHeight = 940;

    /// <summary>
    /// Filled once by BuildHomeTiles in definition order, so index 0 is the quick-meeting tile and
    /// index 1 is the book-meeting tile; ApplyTileMetrics resizes every entry.
    /// </summary>
    private readonly List<HomeTileVisual> _tiles = [];
    private HomePage _page = HomePage.Home;
    /// <summary>
    /// Set while the booking dialog is open, so a second click cannot open another one.
    /// </summary>
    private bool _bookMeetingOpen;
    /// <summary>
    /// True only while ShowPage sets the toggles from code; OnTopTabChanged returns early while it
    /// is set, so those changes do not re-enter ShowPage or start refreshes.
    /// </summary>
    private bool _syncingNav;
    /// <summary>
    /// Starting at -1 guarantees that the first layout pass runs, because any accepted width is
    /// above 0 and so differs from -1 by more than the 0.5 threshold.
    /// </summary>
    private double _lastLayoutWidth = -1;
    private double _lastLayoutHeight = -1;

    /// <summary>某磁贴的外观句柄,供响应式布局调整尺寸。</summary>
    private sealed class HomeTileVisual(
        Button host,
        Border square,
        InClassIcon icon,
        TextBlock label)
    {
        public Button Host { get; } = host;
        public Border Square { get; } = square;
        public InClassIcon Icon { get; } = icon;
        public TextBlock Label { get; } = label;
    }

    private void ShowPage(HomePage page)
    {
        // The requested page is stored before the null check, so when the panels are not yet
        // available, the next UpdateTopTabUi still shows this page.
        _page = page;
        if (HomePagePanel == null)
        {
            return;
        }

        _syncingNav = true;
        // The whole group of eight toggles is skipped when NavHome is missing; the desktop rail
        // and the phone tab bar are always set together.
        if (NavHome != null)
        {
            NavHome.IsChecked = page == HomePage.Home;
            NavReplay.IsChecked = page == HomePage.Replay;
            NavMeeting.IsChecked = page == HomePage.Meetings;
            NavTodo.IsChecked = page == HomePage.Todo;
            PhoneTabHome.IsChecked = page == HomePage.Home;
            PhoneTabReplay.IsChecked = page == HomePage.Replay;
            PhoneTabMeeting.IsChecked = page == HomePage.Meetings;
            PhoneTabTodo.IsChecked = page == HomePage.Todo;
        }
        _syncingNav = false;

        UpdateTopTabUi();

        // Only the meetings page is re-rendered here straight away; the other pages rely on the
        // refreshes started by the callers.
        if (page == HomePage.Meetings)
        {
            RenderMeetings();
        }
    }

    private void OnTopTabChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingNav || !IsLoaded)
        {
            return;
        }
        // Any sender that is not one of the replay, meeting or to-do toggles (for example NavHome
        // or PhoneTabHome) maps to the home page.
        var page = sender == NavReplay || sender == PhoneTabReplay ? HomePage.Replay
            : sender == NavMeeting || sender == PhoneTabMeeting ? HomePage.Meetings
            : sender == NavTodo || sender == PhoneTabTodo ? HomePage.Todo
            : HomePage.Home;
        ShowPage(page);
        // Only the data for the page being shown is refreshed; the home page refreshes all
        // sources. The tasks are discarded, so the handler returns without waiting for them.
        if (page == HomePage.Replay)
        {
            _ = RefreshReplayAsync();
        }
        else if (page == HomePage.Meetings)
        {
            _ = RefreshMeetingsAsync();
        }
        else if (page == HomePage.Todo)
        {
            _ = RefreshTodoAsync();
        }
        else
        {
            _ = RefreshAllAsync();
        }
    }

    private void UpdateTopTabUi()
    {
        if (HomePagePanel == null)
        {
            return;
        }

        // Exactly one of the four panels stays visible, and it is the one that matches _page.
        HomePagePanel.Visibility = _page == HomePage.Home ? Visibility.Visible : Visibility.Collapsed;
        ReplayPanel.Visibility = _page == HomePage.Replay ? Visibility.Visible : Visibility.Collapsed;
        MeetingsPanel.Visibility = _page == HomePage.Meetings ? Visibility.Visible : Visibility.Collapsed;
        TodoPanel.Visibility = _page == HomePage.Todo ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task RefreshAllAsync()
    {
        // The five refreshes run concurrently. UpdateSideStatus runs only after all of them
        // finish, and if any of them throws, WhenAll rethrows and the side status is not updated.
        await Task.WhenAll(
            RefreshReplayAsync(),
            RefreshTodoAsync(),
            RefreshSideTodoAsync(),
            RefreshMeetingsAsync(),
            RefreshScheduleAsync());
        UpdateSideStatus();
    }

    private async void OnTopRefreshClick(object sender, RoutedEventArgs e)
    {
        // Refreshing does nothing until the login requirement is met.
        if (!LoginSatisfied)
        {
            return;
        }
        await RefreshAllAsync();
    }

    /// <summary>
    /// 磁贴:方块 Border(投影 + 蓝渐变)内放 InClassIcon,与下方 TextBlock 一起包进 Button.Content;
    /// 磁贴高宽由 ApplyResponsiveLayout 统一缩放。
    /// </summary>
    private void BuildHomeTiles()
    {
        // The method is idempotent: once tiles exist, a second call does not add duplicates to
        // TilesPanel or overwrite the button references.
        if (_tiles.Count > 0)
        {
            return;
        }
        (string Label, string Icon, Action Click)[] defs =
        [
            ("快速会议", "flash-on", () => OnQuickMeetingClick(this, new RoutedEventArgs())),
            ("预约会议", "calendar", () => OnBookMeetingClick(this, new RoutedEventArgs())),
            ("我的回放", "play", () => ShowPageForUser(HomePage.Replay)),
            ("我的待办", "transcript", () => ShowPageForUser(HomePage.Todo)),
        ];
        // A vertical gradient that runs from the top edge (y 0) to the bottom edge (y 1) of each
        // square.
        var cardBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
        };
        cardBrush.GradientStops.Add(new GradientStop(HexColor("#12A0E4"), 0.0));
        cardBrush.GradientStops.Add(new GradientStop(HexColor("#0091DB"), 0.58));
        cardBrush.GradientStops.Add(new GradientStop(HexColor("#0076C4"), 1.0));
        // The brushes are frozen because one instance is shared by all four tiles and is never
        // changed.
        cardBrush.Freeze();
        var labelBrush = new SolidColorBrush(HexColor("#16324A"));
        labelBrush.Freeze();

        foreach (var def in defs)
        {
            // Each tile gets its own shadow, which is not frozen, because the hover handlers
            // change it; a shared shadow would animate every tile at once.
            var shadow = new DropShadowEffect
            {
                Color = HexColor("#0068AC"),
                BlurRadius = 22,
                ShadowDepth = 10,
                Direction = 270,
                Opacity = 0.55,
            };
            // The 108px size is only a starting value; ApplyTileMetrics replaces it at every
            // layout pass.
            var square = new Border
            {
                Width = 108,
                Height = 108,
                CornerRadius = new CornerRadius(23),
                Background = cardBrush,
                Effect = shadow,
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            var icon = new InClassIcon
            {
                Icon = def.Icon,
                Width = 48,
                Height = 48,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            square.Child = icon;

            var label = new TextBlock
            {
                Text = def.Label,
                FontSize = 15,
                FontWeight = FontWeights.Medium,
                Foreground = labelBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
            };
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(square);
            stack.Children.Add(label);

            // FindResource throws if the HomeTileHit style cannot be resolved.
            var hit = new Button
            {
                Style = (Style)FindResource("HomeTileHit"),
                Content = stack,
                ToolTip = def.Label,
                Width = 108,
            };
            AutomationProperties.SetName(hit, def.Label);
            // Each lambda captures the current def and square, because the foreach variable is
            // fresh in each iteration, so every tile calls its own action.
            hit.Click += (_, _) => def.Click();
            hit.MouseEnter += (_, _) =>
            {
                // On hover the square lifts 3px and the shadow grows; MouseLeave restores exactly
                // the values the shadow was created with.
                square.RenderTransform = new TranslateTransform(0, -3);
                shadow.Opacity = 0.62;
                shadow.BlurRadius = 30;
                shadow.ShadowDepth = 18;
            };
            hit.MouseLeave += (_, _) =>
            {
                square.RenderTransform = null;
                shadow.Opacity = 0.55;
                shadow.BlurRadius = 22;
                shadow.ShadowDepth = 10;
            };

            // `_tiles.Count` is read before this tile is added, so it equals the tile's index in
            // defs.
            if (_tiles.Count == 0)
            {
                QuickMeetingButton = hit;
                QuickMeetingText = label;
            }
            else if (_tiles.Count == 1)
            {
                BookMeetingButton = hit;
            }

            _tiles.Add(new HomeTileVisual(hit, square, icon, label));
            TilesPanel.Children.Add(hit);
        }
    }

    /// <summary>
    /// Used by the tiles; unlike OnTopTabChanged, it starts a refresh only for the replay and to-do
    /// pages.
    /// </summary>
    private void ShowPageForUser(HomePage page)
    {
        ShowPage(page);
        if (page == HomePage.Replay)
        {
            _ = RefreshReplayAsync();
        }
        else if (page == HomePage.Todo)
        {
            _ = RefreshTodoAsync();
        }
    }

    /// <summary>
    /// 切回主页并聚焦加入框,光标放到末尾。
    /// </summary>
    private void FocusJoinBox()
    {
        if (_page != HomePage.Home)
        {
            ShowPage(HomePage.Home);
        }
        // Focus is set after any page switch, so that the box is already visible when it receives
        // focus.
        LinkBox.Focus();
        LinkBox.CaretIndex = LinkBox.Text.Length;
    }

    /// <summary>
    /// ColorConverter throws for a string it cannot parse, so only well-formed colour strings are
    /// passed in.
    /// </summary>
    private static Color HexColor(string hex)
        => (Color)ColorConverter.ConvertFromString(hex);

    private void ApplyTileMetrics(double tile, double gapX, double gapY, bool phone)
    {
        // 磁贴圆角 ≈ 边长 21%;InClassIcon 图标尺寸 ≈ 边长 40–44%。
        double radius = Math.Round(tile * 0.21);
        // For example, a 120px desktop tile gets a radius of round(25.2) = 25 and an icon of
        // round(52.8) = 53, while an 84px phone tile gets a radius of 18 and an icon of 34.
        double icon = Math.Round(tile * (phone ? 0.40 : 0.44));
        foreach (var tileVisual in _tiles)
        {
            tileVisual.Square.Width = tile;
            tileVisual.Square.Height = tile;
            tileVisual.Square.CornerRadius = new CornerRadius(radius);
            tileVisual.Icon.Width = icon;
            tileVisual.Icon.Height = icon;
            tileVisual.Host.Width = tile;
            // Each tile takes half the horizontal gap on each side, so neighbouring tiles end up a
            // full gapX apart; gapY goes below every tile to separate the rows.
            tileVisual.Host.Margin = new Thickness(gapX / 2, 0, gapX / 2, gapY);
        }
    }

    private void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        double width = e.NewSize.Width;
        double height = e.NewSize.Height;
        // A NaN or zero width is ignored. A bad height falls back to the window's Height instead
        // of skipping the layout.
        if (double.IsNaN(width) || width <= 0)
        {
            return;
        }
        if (double.IsNaN(height) || height <= 0)
        {
            height = Height;
        }
        ApplyResponsiveLayout(width, height);
    }

    /// <summary>随窗口宽高档位切换侧栏 / 弹层 / 磁贴大小。</summary>
    private void ApplyResponsiveLayout(double width, double height)
    {
        // These guards repeat the size-change checks because ApplyResponsiveLayout can be called
        // with any size.
        if (width <= 0)
        {
            return;
        }
        if (height <= 0)
        {
            height = Height;
        }
        const double dw = 0.5;
        const double dh = 0.5;
        // The layout is skipped only when both dimensions moved less than half a pixel; a change
        // in either one triggers a full pass.
        if (Math.Abs(width - _lastLayoutWidth) < dw && Math.Abs(height - _lastLayoutHeight) < dh)
        {
            return;
        }
        _lastLayoutWidth = width;
        _lastLayoutHeight = height;

        // There are three width tiers: phone below 720, split up to SplitMinWidth, and wide above
        // that. King is an extra tier that requires both width ≥ 1100 and height ≥ 940.
        bool phone = width < 720;
        bool split = !phone && width < SplitMinWidth;
        bool king = width >= KingTierWidth && height >= KingTierHeight;
        // Every metric below is chosen from the same tier flags. For example, width 400 gives rail
        // 0, side 0, pad 20, padY 8, tileBase 84, gapX 12 and gapY 22.
        int rail = phone ? 0 : king ? 88 : width >= 1180 ? 88 : width >= SplitMinWidth ? 80 : 72;
        int side = phone || split ? 0 : king ? 480 : width >= 1180 ? 440 : 380;
        int pad = phone ? 20 : split ? 30 : king || width >= 1180 ? 36 : 34;
        int padY = phone ? 8 : 30;
        int tileBase = phone ? 84 : split ? 120 : king ? 188 : width >= 1180 ? 206 : 108;
        int gapX = phone ? 12 : split ? 32 : king ? 44 : width >= 1180 ? 26 : 28;
        int gapY = phone ? 22 : split ? 22 : king ? 26 : width >= 1180 ? 26 : 18;
        // 窄 / 纵向：侧栏贴在下方
        double sideStackH = split || phone ? Math.Max(240, height * 0.42) : 0;

        // With width 400 and height 800, SideRow becomes max(240, 336) = 336 and TabRow becomes
        // 58.
        RailColumn.Width = new GridLength(rail);
        SideColumn.Width = new GridLength(side);
        SideRow.Height = new GridLength(sideStackH);
        // 手机端顶栏为主标题 + 一行 Tab
        TabRow.Height = new GridLength(phone ? 58 : 0);
        RailPanel.Visibility = phone ? Visibility.Collapsed : Visibility.Visible;
        // In the stacked layouts the side panel takes row 1 across all three columns, so the rail
        // spans only row 0 to avoid overlapping it.
        Grid.SetRowSpan(RailPanel, split || phone ? 1 : 2);
        PhoneTabBar.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        MobileTopPanel.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        PhoneReplaySettings.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        PhoneMeetingsSettings.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        PhoneTodoSettings.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        GreetPanel.Visibility = phone ? Visibility.Collapsed : Visibility.Visible;

        // 主区位置可能来自上一尺寸档（如宽屏 Grid.Column=1）；
        // 手机端必须回到第 0 列起跨 3 列，否则会整体右移漏出侧栏与背景。
        Grid.SetRow(MainPanel, 0);
        Grid.SetColumn(MainPanel, phone ? 0 : 1);
        Grid.SetColumnSpan(MainPanel, phone ? 3 : 1);
        // When stacked, the side panel moves under the main area across the full width, and its
        // divider moves from the left edge to the top edge.
        if (split || phone)
        {
            Grid.SetRow(SidePanel, 1);
            Grid.SetColumn(SidePanel, 0);
            Grid.SetColumnSpan(SidePanel, 3);
            SidePanel.BorderThickness = new Thickness(0, 1, 0, 0);
        }
        else
        {
            Grid.SetRow(SidePanel, 0);
            Grid.SetColumn(SidePanel, 2);
            Grid.SetColumnSpan(SidePanel, 1);
            SidePanel.BorderThickness = new Thickness(1, 0, 0, 0);
        }

        // In the king tier this margin is replaced again at the end of the method, once the tile
        // size is known.
        HomeBody.Margin = new Thickness(pad, phone ? 8 : padY, pad, phone ? 12 : 22);
        ReplayPanel.Margin = new Thickness(pad, padY, pad, padY);
        MeetingsPanel.Margin = new Thickness(pad, padY, pad, padY);
        TodoPanel.Margin = new Thickness(pad, padY, pad, padY);

        SideBody.Margin = phone
            ? new Thickness(20, 10, 20, 6)
            : split ? new Thickness(24, 20, 24, 10) : new Thickness(22, 18, 22, 6);
        SideFooter.Padding = phone ? new Thickness(20, 8, 20, 10) : new Thickness(22, 10, 22, 12);

        // —— 加入栏密度(手机):高 56→50 + 前导/分隔符隐去,
        // 为会议码让出宽度;桌面逐级收紧
        LinkField.Height = phone ? 50 : 56;
        LinkField.CornerRadius = new CornerRadius(phone ? 14 : 16);
        JoinLead.Visibility = phone ? Visibility.Collapsed : Visibility.Visible;
        JoinSep.Visibility = phone ? Visibility.Collapsed : Visibility.Visible;
        ScanButton.Height = phone ? 32 : 34;
        ScanButton.Padding = phone ? new Thickness(10, 0, 10, 0) : new Thickness(12, 0, 12, 0);
        JoinButton.Height = phone ? 38 : 40;
        JoinButton.Padding = phone ? new Thickness(16, 0, 16, 0) : new Thickness(22, 0, 22, 0);
        LinkBox.FontSize = phone ? 14.5 : 15;
        LinkPlaceholder.FontSize = phone ? 14.5 : 15;
        LinkPlaceholder.Text = phone ? "粘贴链接、会议号或 8 位短码" : "粘贴会议链接、会议号或 8 位短码";

        // 手机端隐去大日期与星期
        SideDateText.Visibility = phone ? Visibility.Collapsed : Visibility.Visible;
        SideWeekdayText.Visibility = phone ? Visibility.Collapsed : Visibility.Visible;
        // 加大屏日期字号 40,其余 32
        SideDateText.FontSize = king ? 40 : 32;
        SideStatusRow.Margin = new Thickness(0, phone ? 6 : 14, 0, 0);
        SideStatusLine.Visibility = phone ? Visibility.Collapsed : Visibility.Visible;

        // 紧跟按钮下方弹出；手机端居中
        AllSchedulePopup.Placement = phone ? PlacementMode.Center : PlacementMode.Bottom;
        AllSchedulePopup.HorizontalOffset = phone ? 0 : -160;

        // siderW is the width left for the main column after the rail and side columns. footerH is
        // the main area's height, which in stacked layouts excludes the side row and the phone tab
        // row.
        double siderW = width - rail - side;
        double footerH = split || phone ? height - sideStackH - (phone ? 58 : 0) : height;
        double left = siderW - pad * 2;
        // homeH removes the body margins, the join field, a fixed 60 on desktop and a further 40.
        // For width 400 and height 800: footerH = 800 − 336 − 58 = 406, and homeH = 406 − 8 − 12 −
        // 50 − 40 = 296.
        double homeH = footerH - (phone ? 8 : padY) - (phone ? 12 : 22)
            - LinkField.Height - (phone ? 0 : 60) - 40;
        double tile = tileBase;
        int cols = phone ? 2 : 4;
        int rows = phone ? 2 : 1;
        int vGaps = gapY * (rows - 1);
        TilesPanel.Columns = cols;
        // The width cap applies only when more than 80px is available, so extreme sizes do not
        // produce tiny or negative tiles; 56 is the final floor in any case.
        if (left > 80)
        {
            tile = Math.Min(tile, (left - gapX * (cols - 1)) / cols);
        }
        if (homeH > 80)
        {
            // Each row reserves a fixed 52 beyond the square. Phone example: left = 360 gives (360
            // − 12) / 2 = 174, homeH gives (296 − 22 − 104) / 2 = 85, and tileBase 84 stays the
            // smallest, so tile = 84.
            tile = Math.Min(tile, (homeH - vGaps - 52 * rows) / rows);
        }
        tile = Math.Max(56, tile);

        ApplyTileMetrics(tile, gapX, gapY, phone);

        // King：垂直居中（留少许顶距让出大标题空间）
        if (king)
        {
            // Example with width 1200, height 1000 and split false: left = 560 gives tile (560 −
            // 132) / 4 = 107. Then blockH = 116 + 107 + 52 + 40 = 315, and topPad = max(30, 342.5)
            // = 342.5.
            double blockH = 116 + (rows * tile + vGaps + 52 * rows) + 40;
            double topPad = Math.Max(padY, (height - blockH) / 2);
            HomeBody.Margin = new Thickness(pad, topPad, pad, 22);
        }
    }

    // ==================== 账号相关(登录 / 设置) ====================

    /// <summary>登录态变化:刷新头像区;刚登录则走登录后的业务拉取链。</summary>
    private void OnAccountStoreChanged()
    {
        // The store may raise this event off the UI thread, so the handler re-posts itself through
        // the Dispatcher and runs the rest there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(OnAccountStoreChanged);
            return;
        }
        bool loggedIn = MeetingAccountStore.IsLoggedIn;
        // Only the transition from logged out to logged in starts the post-login load; repeated
        // notifications while logged in only refresh the meetings.
        bool justLoggedIn = loggedIn && !_lastKnownLoggedIn;
        _lastKnownLoggedIn = loggedIn;
        UpdateIdentityUi();
        UpdateTodoSection();
        if (loggedIn)
        {
            SetHomeContentEnabled(true);
            if (justLoggedIn)
            {
                LoadBusinessAfterLoginAsync();
            }
            _ = RefreshMeetingsAsync();
        }
        else
        {
            // When LoginGateBypassed is set, the home content stays enabled even without a login.
            if (!LoginGateBypassed)
            {
                // 未登录：禁用主页内容（加入/磁贴/侧栏）
                SetHomeContentEnabled(false);
            }
            _ = RefreshScheduleAsync();
            _ = RefreshMeetingsAsync();
            if (_requiredLoginDialog == null)
            {
                // 登录流程自己清空时会持有 _requiredLoginDialog;这里只处理非它发起的清空
                // (掉线 / 被挤掉 / token 失效 / 别处退出)。
                _loginGateGeneration++; // 作废可能在飞的老登录门
                // Dropping the stored gate task together with the generation bump means the new
                // gate starts fresh instead of reusing the old one.
                _requiredLoginTask = null;
                NordeLixLog.D("login gate: 登录态已清空,准备重新上门");
                _ = ReGateAfterLoginLostAsync();
            }
        }
    }

    /// <summary>把登录态投到问候语 / 头像区。</summary>
    private void UpdateIdentityUi()
    {
        // GreetName is null until the window's named elements exist; all the controls updated
        // below are used unguarded after this check.
        if (GreetName == null)
        {
            return;
        }
        // The preview flag takes priority over the account store for both the name and the phone.
        bool loggedIn = _previewLoggedIn || MeetingAccountStore.IsLoggedIn;
        string name = _previewLoggedIn ? _previewName : MeetingAccountStore.DisplayName;
        string phone = _previewLoggedIn ? "13800000000" : MeetingAccountStore.Phone;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = loggedIn ? "已登录" : "未登录";
        }

        var greeting = GreetingWord();
        GreetHello.Text = loggedIn ? greeting + "," : "你好,";
        GreetName.Text = loggedIn ? name : "未登录";
        PhoneGreetHi.Text = greeting;
        PhoneGreetName.Text = loggedIn ? name : "未登录";

        // The avatar letter is the first character of the name (for example "Alice" gives "A").
        // When logged out it is empty, which hides the letter and shows the generic icon instead.
        string initial = loggedIn && name.Length > 0 ? name.Substring(0, 1) : "";
        AvatarInitial.Text = initial;
        PhoneAvatarInitial.Text = initial;
        AvatarInitial.Visibility = initial.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PhoneAvatarInitial.Visibility = initial.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AvatarIcon.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        PhoneAvatarIcon.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;

        var offBg = new SolidColorBrush(HexColor("#E7EEF1"));
        offBg.Freeze();
        AvatarBackdrop.Fill = loggedIn ? (Brush)FindResource("V2AvatarBrush") : offBg;
        // The phone avatar copies the desktop avatar's fill, badge and tooltip, so the two always
        // match.
        PhoneAvatarBackdrop.Fill = AvatarBackdrop.Fill;
        AvatarBadge.Fill = (Brush)FindResource(loggedIn ? "V2Success" : "V2Danger");
        PhoneAvatarBadge.Fill = AvatarBadge.Fill;
        AvatarButton.ToolTip = loggedIn ? $"{name} · {FormatPhone(phone)} · 点击打开设置" : "登录";
        PhoneAvatarButton.ToolTip = AvatarButton.ToolTip;

        // 侧栏底部 tip
        SideTipText.Text = loggedIn ? "" : "登录后可同步账号内的会议信息";
    }

    private static string FormatPhone(string phone)
    {
        // A null phone becomes empty. Only a trimmed value of exactly 11 characters is grouped
        // 3-4-4, for example "12345678901" becomes "123 4567 8901"; any other length is returned
        // unchanged.
        string p = (phone ?? "").Trim();
        if (p.Length != 11)
        {
            return p;
        }
        return $"{p.Substring(0, 3)} {p.Substring(3, 4)} {p.Substring(7)}";
    }

    private void OnAvatarClick(object sender, RoutedEventArgs e)
    {
        if (MeetingAccountStore.IsLoggedIn || _previewLoggedIn)
        {
            OpenSettings();
            return;
        }
        // 未登录:直接弹登录窗
        OpenLoginWindow();
    }

    /// <summary>弹出登录窗;取消则回到加入框并重新上门,成功则拉取业务。</summary>
    private void OpenLoginWindow()
    {
        if (_closed)
        {
            return;
        }
        var login = new MeetingLoginWindow("", false) { Owner = this };
        // ShowDialog blocks until the login window closes, so `_closed` is checked again
        // afterwards before any UI or business work.
        bool ok = login.ShowDialog() == true;
        if (_closed)
        {
            // 登录期间窗口已关闭 → 不再拉业务
            return;
        }
        if (!ok)
        {
            // If the login is cancelled, the join box is focused and the login gate runs again.
            FocusJoinBox();
            _ = ReGateAfterLoginLostAsync();
            return;
        }
        LoadBusinessAfterLoginAsync();
    }

    private void OpenSettings()
    {
        if (_closed)
        {
            return;
        }
        var settings = new HomeSettingsWindow(_policyVersion) { Owner = this };
        _settingsWindow = settings; // 强制更新要能关掉它(否则设置弹层压盖更新窗)
        try
        {
            // The finally block clears `_settingsWindow` even if the dialog throws, so a forced
            // update never tries to close a dialog that has already gone.
            settings.ShowDialog();
        }
        finally
        {
            _settingsWindow = null;
        }

        // The flag is read after the dialog has closed; the update window opens only after
        // settings is fully dismissed.
        bool checkUpdate = settings.CheckUpdateRequested;
        if (_closed)
        {
            return;
        }
        if (checkUpdate)
        {
            var updater = new AppUpdateManualWindow { Owner = this };
            updater.ShowDialog();
            var forced = updater.ForceHandoffPayload;
            if (forced != null)
            {
                // A forced-update payload is handed on only after the manual update window has
                // closed.
                AppUpdate.PresentForceUpdate(forced);
            }
            if (_closed)
            {
                return;
            }
        }
        // 设置里可能已登出：重新检查登录门
        _ = ReGateAfterLoginLostAsync();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        OpenSettings();
    }

    private void OnContactClick(object sender, RoutedEventArgs e)
    {
        BrivoDor.Meeting.MeetingContactWindow.ShowContactDialog(this);
    }

    // ==================== 加入 etc ====================

    private async void OnQuickMeetingClick(object sender, RoutedEventArgs e)
    {
        await CreateQuickMeetingAsync();
    }

    private async Task CreateQuickMeetingAsync()
    {
        // The busy flag blocks re-entry while the creation awaits; SetQuickMeetingBusy also
        // disables the tile for the same period.
        if (_quickMeetingBusy || _closed)
        {
            return;
        }
        _quickMeetingBusy = true;
        SetQuickMeetingBusy(true);
        try
        {
            // 通用会议创建流程
            var created = await MeetingCreateFlow.CreateAsync(
                this,
                "即时会议",
                true);
            // A null result or a closed window ends the flow here; the finally block still clears
            // the busy state.
            if (created == null || _closed)
            {
                return; // 取消发起 / 未确认
            }
            NordeLixLog.D($"quick meeting created: no={created.MeetingNo}");
            OpenMeetingWindow(created.MeetingNo);
            _ = RefreshMeetingsAsync();
            _ = RefreshScheduleAsync(force: true);
        }
        catch (MeetingApiException ex) when (ex.Code == 50040)
        {
            // 兜底:服务端无创建权限
            NordeLixLog.D("quick meeting denied: 50040");
            if (_closed)
            {
                return;
            }
            MeetingContactWindow.ShowDialog(this);
        }
        catch (MeetingApiException ex)
        {
            ShowMeetingError(ex.Message);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("quick meeting failed: " + ex);
            ShowMeetingError("创建会议失败:" + ex.Message);
        }
        finally
        {
            // The flag is always reset, but the tile is updated only while the window is still
            // open.
            _quickMeetingBusy = false;
            if (!_closed)
            {
                SetQuickMeetingBusy(false);
            }
        }
    }

    private void OnBookMeetingClick(object sender, RoutedEventArgs e)
    {
        OpenBookMeeting();
    }

    private void OpenBookMeeting()
    {
        // The flag and the disabled tile button together stop a second booking dialog from opening
        // while one is already showing.
        if (_bookMeetingOpen || _closed)
        {
            return;
        }
        _bookMeetingOpen = true;
        if (BookMeetingButton != null)
        {
            BookMeetingButton.IsEnabled = false;
        }
        try
        {
            var book = new MeetingBookWindow { Owner = this };
            book.ShowDialog();
            // Both lists refresh after the dialog closes, whatever the user did in it, and the
            // schedule refresh is forced.
            _ = RefreshMeetingsAsync(true);
            _ = RefreshScheduleAsync(force: true);
        }
        finally
        {
            // The finally block releases the guard and re-enables the button even if the dialog
            // throws.
            _bookMeetingOpen = false;
            if (BookMeetingButton != null && !_closed)
            {
                BookMeetingButton.IsEnabled = true;
            }
        }
    }

    private void SetQuickMeetingBusy(bool busy)
    {
        // QuickMeetingButton and QuickMeetingText are assigned together in BuildHomeTiles, so
        // checking the button is enough to cover both.
        if (QuickMeetingButton == null)
        {
            return;
        }
        QuickMeetingButton.IsEnabled = !busy;
        QuickMeetingText.Text = busy ? "创建中…" : "快速会议";
        QuickMeetingButton.ToolTip = busy ? "正在创建会议…" : "立即创建会议并打开会议窗口";
    }

    private void ShowMeetingError(string message)
    {
        if (_closed)
        {
            return;
        }
        // A blank message is replaced by a generic retry text, so the warning box is never empty.
        MessageBox.Show(
            this,
            string.IsNullOrWhiteSpace(message) ? "创建会议失败，请稍后重试" : message,
            "会议",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private async void OnJoinClick(object sender, RoutedEventArgs e)
    {
        // This is an async void click handler, so an exception thrown from DoJoinAsync reaches the
        // dispatcher.
        await DoJoinAsync();
    }

    /// <summary>加入栏的 × 按钮:一键清空链接框。</summary>
    private void OnClearLinkClick(object sender, RoutedEventArgs e)
    {
        LinkBox.Text = "";
        // The caret is reset only when the box has focus; otherwise the text is just cleared.
        if (LinkBox.IsKeyboardFocusWithin)
        {
            LinkBox.CaretIndex = 0; // 清空后光标回到最前
        }
    }
}
