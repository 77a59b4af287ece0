/*
 * Hosts the room stage, where the upper cell shows one of the member wall, extra content or the
 * screen layer, and the dock sits below. Setting Mode resets the stage to the member wall, hides
 * the status pills and fullscreen entry in classroom mode, and passes the mode on to the dock. The
 * host lays tiles into WallStack, reports paging through SetWallPage and reads WallPagerReserve
 * back when sizing pages. Pager, share-stop and fullscreen clicks are only forwarded as events.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BrivoDor.UI;

public partial class RoomStage : UserControl
{
    private RoomShellMode _mode;
    private bool _wallPagerCompact;

    public event Action? LocalShareStopRequested;
    public event Action? FullscreenRequested;
    public event Action? WallPrevRequested;
    public event Action? WallNextRequested;

    public RoomStage()
    {
        InitializeComponent();
        // WPF Click 路由不经任何派发器，组件创建时即绑定
        MemberWallPrev.Click += (_, _) => WallPrevRequested?.Invoke();
        MemberWallNext.Click += (_, _) => WallNextRequested?.Invoke();
        Loaded += (_, _) => ApplyMode();
        ApplyMode();
    }

    public RoomShellMode Mode
    {
        get => _mode;
        set { _mode = value; ApplyMode(); }
    }

    public bool IsClassroom => _mode == RoomShellMode.Classroom;
    public RoomDock Dock => DockControl;
    public ContentControl Extra => ExtraHost;
    public ScrollViewer WallScroll => MemberWallScroll;
    public Grid WallStack => MemberWallStack;

    /// <summary>墙翻页栏「上一页 · i/n · 下一页」；compact=窄窗时尺寸更小</summary>
    public void SetWallPage(int page, int pageCount, bool compact)
    {
        _wallPagerCompact = compact;
        // The pager shows only with two or more pages while the wall is visible. The compact flag
        // is stored before this check, so WallPagerReserve uses it even if the pager stays hidden.
        bool show = pageCount > 1 && MemberWallScroll.Visibility == Visibility.Visible;
        MemberWallPager.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // 触控热区：compact 36/28、标准 40/32
        int barH = compact ? 36 : 40, btn = compact ? 28 : 32;
        MemberWallPager.Height = barH;
        MemberWallPrev.Width = MemberWallPrev.Height = btn;
        MemberWallNext.Width = MemberWallNext.Height = btn;
        // Page is zero-based: page 0 of 3 disables Prev, enables Next and shows 1/3.
        MemberWallPrev.IsEnabled = page > 0;
        MemberWallNext.IsEnabled = page < pageCount - 1;
        MemberWallPageText.Text = $"{page + 1}/{pageCount}";
        AutomationProperties.SetName(MemberWallPageText, $"第 {page + 1} 页,共 {pageCount} 页");
    }

    /// <summary>翻页栏当前占用的翻页器高度（供 Resize 计分页容量扣除；含顶部 8px 间距）</summary>
    public double WallPagerReserve =>
        MemberWallPager.Visibility == Visibility.Visible ? (_wallPagerCompact ? 36 : 40) + 8 : 0;

    public object? ExtraContent
    {
        get => ExtraHost.Content;
        set => ExtraHost.Content = value;
    }

    /// <summary>
    /// ShowMemberWall, ShowExtra and ShowEndedState each collapse the screen layer. The ended state
    /// hides all three layers and leaves the pills, toast and dock in place.
    /// </summary>
    public void ShowMemberWall()
    {
        ExtraHost.Visibility = Visibility.Collapsed;
        ScreenLayer.Visibility = Visibility.Collapsed;
        MemberWallScroll.Visibility = Visibility.Visible;
    }

    public void ShowExtra()
    {
        MemberWallScroll.Visibility = Visibility.Collapsed;
        ScreenLayer.Visibility = Visibility.Collapsed;
        ExtraHost.Visibility = Visibility.Visible;
    }

    public void ShowEndedState()
    {
        MemberWallScroll.Visibility = Visibility.Collapsed;
        ScreenLayer.Visibility = Visibility.Collapsed;
        ExtraHost.Visibility = Visibility.Collapsed;
    }

    private void ApplyMode()
    {
        bool classroom = _mode == RoomShellMode.Classroom;
        // Any mode change puts the stage back on the member wall.
        MemberWallScroll.Visibility = Visibility.Visible;
        ScreenLayer.Visibility = Visibility.Collapsed;
        ExtraHost.Visibility = Visibility.Collapsed;
        // 教室态隐藏舞台状态条与「全屏」入口。
        StagePills.Visibility = classroom ? Visibility.Collapsed : Visibility.Visible;
        StageFullscreenHost.Visibility = classroom ? Visibility.Collapsed : Visibility.Visible;
        // The dock gets the same mode, so its controls follow the classroom switch.
        DockControl.Mode = _mode;
    }

    private void OnLocalShareStopClick(object sender, RoutedEventArgs e) => LocalShareStopRequested?.Invoke();
    private void OnFullscreenClick(object sender, RoutedEventArgs e) => FullscreenRequested?.Invoke();
}
