/*
 * Runs a borderless, non-activating window that shows participant video tiles, at most MaxTiles of
 * them, in a card, or folds them into a narrow capsule of initial avatars. It places itself in
 * physical pixels against a stage rectangle. Callers pass geometry through PositionAt or
 * ShowAtPhysical, and content through SetTiles and SetTileVideo. Each layout change runs through
 * ApplySize, which sizes the tiles to the stage height, measures the root, sets a rounded window
 * region and re-anchors. The anchor keeps fixed offsets from the stage's right and top edges until
 * a drag sets _userMoved. Video hosts announce mount and unmount so a controller can bind media to
 * their native windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using NordeLix;
using BrivoDor.Overlay;
using BrivoDor.UI;
using static NordeLix.Win32;

namespace BrivoDor.Meeting;

/// <summary>
/// 会议视频互动面板：卡片头「互动视频 N」+ 纵向排列的视频块（昵称条在块上方）；
/// 折叠后为 58px 的 <b>胶囊</b>，显示前几位参会者头像。
/// 规格：卡片 w=204 rc=18 深底 #0d1626；头高 32；块间距 8；块圆角 10；
/// 胶囊 w=58 #101d30 仅左侧圆角 + 边框。
/// <para>
/// 放置：默认贴 stage 右侧内缘；外置旁路屏时贴在 stage 左右外侧。共享时以提词卡为 Owner 并置顶
/// （<see cref="AttachToShare"/>），否则以会议卡为 Owner（<see cref="AttachToMeeting"/>）。
/// </para>
/// <para>
/// WS_EX_NOACTIVATE、不进焦点：拖动走 <c>CaptureMouse</c>。
/// </para>
/// </summary>
public sealed class MeetingVideoDockWindow : Window
{
    #region 几何防漂
    public const double ExpandedWidth = 204;      // w（卡片/放大宽度）
    public const double CapsuleWidth = 58;        // 胶囊宽
    public const double TileWidth = 188;          // dock-tile-w
    public const double TileHeight = 141;         // dock-tile-h（实际高可随 stage 高度调整）
    public const double TileLabelHeight = 18;     // dock-tile-label-h
    public const double HeaderHeight = 32;        // h-head
    #endregion

    /// <summary>
    /// Gap is in DIPs: it is the spacing between tiles, the card's right margin and the
    /// outside-placement offset. Outside placement adds it directly to pixel coordinates.
    /// </summary>
    private const double Gap = 8;
    /// <summary>
    /// Threshold in physical pixels, measured as |dx|+|dy|. A press that moves less than this
    /// counts as a click, not a drag.
    /// </summary>
    private const double DragThreshold = 4;
    /// <summary>
    /// Chooses the default vertical anchor in ApplyAnchor: a fixed top offset for Meeting, vertical
    /// centering for other kinds.
    /// </summary>
    private readonly RoomShareDockKind _kind;
    private readonly double _dockExpandedWidth;
    private readonly double _dockTileWidth;
    private readonly double _dockTileHeight;
    private readonly int _dockMaxTiles;
    private readonly Grid _root;
    private readonly Border _card;
    private readonly Border _capsule;
    private readonly StackPanel _capsuleInner;
    private readonly Grid _tileGrid;
    private readonly TextBlock _countLabel;
    private readonly TextBlock _capsuleCount;
    private readonly StackPanel _capsuleAvatars;
    private readonly TextBlock _capsuleCamDot;

    public double CardWidth => _dockExpandedWidth;
    public double TileWidthDip => _dockTileWidth;
    public double TileHeightDip => _dockTileHeight;
    public int MaxTiles => _dockMaxTiles;
    private bool _collapsed;
    /// <summary>
    /// Stage rectangle in physical screen pixels, as passed to PositionAt. While its width or
    /// height is zero, anchoring and drag clamping have nothing to work against.
    /// </summary>
    private Int32Rect _stage;
    /// <summary>
    /// Starts at 0, so the first PositionAt with a non-zero height counts as a change and triggers
    /// a full ApplySize.
    /// </summary>
    private int _lastStageHeight;
    /// <summary>
    /// Set only when a drag actually moves the window. While it is false, ApplyAnchor overwrites
    /// both anchors with defaults on every call.
    /// </summary>
    private bool _userMoved;
    /// <summary>
    /// Physical-pixel distance from the window's right edge to the stage's right edge. When null,
    /// RightMargin is used in its place.
    /// </summary>
    private double? _anchorRight;
    /// <summary>
    /// Physical-pixel offset of the window's top below the stage top. ApplyAnchor clamps it so the
    /// window stays inside the stage.
    /// </summary>
    private double _anchorTop;
    /// <summary>
    /// Live tile views keyed by identity with ordinal comparison. Identities that differ only by
    /// case get separate views.
    /// </summary>
    private readonly Dictionary<string, TileView> _tiles = new(StringComparer.Ordinal);
    /// <summary>
    /// The last capped list from SetTiles, kept in display order. The capsule avatars are built
    /// from it, so they follow the same order and truncation.
    /// </summary>
    private readonly List<Tile> _model = new();

    private bool _dragging;
    private bool _dragMoved;
    /// <summary>
    /// Drag start values are all in physical pixels: the cursor from GetCursorPos and the window
    /// origin scaled from DIPs. Move deltas therefore need no DPI conversion.
    /// </summary>
    private POINT _dragStartCursor;
    private int _dragStartLeft;
    private int _dragStartTop;
    private FrameworkElement? _dragHandle;
    /// <summary>
    /// Current tile body height in DIPs from ApplyTileLayout. BuildTile reads it so new tiles start
    /// at the size already in use.
    /// </summary>
    private double _tileHeight = TileHeight;

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int nIndex);

    public bool Collapsed => _collapsed;
    /// <summary>外置旁路屏：卡片贴在 stage 左右外侧，垂直居中。</summary>
    public bool OutsideCaptureFrame { get; set; }

    /// <summary>
    /// Target window width in DIPs: the capsule width when folded, the plan's card width otherwise.
    /// </summary>
    private double ExpectedWidth => _collapsed ? CapsuleWidth : _dockExpandedWidth;
    /// <summary>
    /// Default distance from the stage's right edge, in DIPs. The capsule sits flush with the edge;
    /// the card keeps Gap.
    /// </summary>
    private double RightMargin => _collapsed ? 0 : Gap;

    /// <summary>当前视频瓦片数（折叠时为 0）。</summary>
    public int VisibleVideoCount => _collapsed ? 0 : _tiles.Count;
    /// <summary>折叠胶囊里头像的数量（调试/自检用）。</summary>
    public int CapsuleAvatarCount => _capsuleAvatars.Children.Count;

    /// <summary>折叠/展开切换后触发。</summary>
    public event Action? CollapsedChanged;

    /// <summary>点击瓦片，参数是该人走 LiveKit 的身份。</summary>
    public event Action<string>? TileClicked;
    /// <summary>瓦片 Host 已挂载（身份, Host）。控制器据此把媒体轨绑到该窗的 HwndHost。</summary>
    public event Action<string, HwndHostVideoView>? TileHostReady;
    public event Action<string, HwndHostVideoView>? TileHostReleased;

    /// <summary>
    /// Diagnostic string that mixes WPF sizes in DIPs with native window rectangles in pixels. For
    /// each tile it also reports the host's native size and whether its handle exists yet.
    /// </summary>
    public string DebugGeometry()
    {
        // Before SourceInitialized the handle is zero, and the native part is reported as
        // "(no-hwnd)".
        var hwnd = new WindowInteropHelper(this).Handle;
        var nativeRect = "(no-hwnd)";
        RECT wr = default;
        if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, ref wr))
            nativeRect = $"{wr.Left},{wr.Top} {wr.Right - wr.Left}x{wr.Bottom - wr.Top} nativeVis={IsWindowVisible(hwnd)}";
        var tileInfo = string.Join(",", _tiles.Values.Select(t =>
        {
            var th = t.Host.Handle;
            var tr = "0x0";
            RECT twr = default;
            if (th != IntPtr.Zero && GetWindowRect(th, ref twr))
                tr = $"{twr.Right - twr.Left}x{twr.Bottom - twr.Top}";
            return $"{t.Identity}:{tr}:elem={t.Host.Visibility}:hwnd={(th == IntPtr.Zero ? "0" : "ok")}";
        }));
        return $"win={Width:F0}x{Height:F0} actual={ActualWidth:F0}x{ActualHeight:F0} " +
               $"rect={nativeRect} collapsed={_collapsed} tiles=[{tileInfo}]";
    }

    /// <summary>仅诊断日志：胶囊/头像实测高度、根 desired，定位 58px 是否被头像拉高。</summary>
    public string DebugSize =>
        $"capsuleVis={_capsule.Visibility} avatarsVis={_capsuleAvatars.Visibility} " +
        $"avatarsDesired={_capsuleAvatars.DesiredSize.Height:F1} capsuleDesired={_capsule.DesiredSize.Height:F1} " +
        $"rootDesired={_root.DesiredSize.Height:F1}";

    /// <summary>
    /// Returns a new list on each access, so callers get a snapshot that later SetTiles calls do
    /// not change.
    /// </summary>
    public IReadOnlyList<(string Identity, HwndHostVideoView Host)> Tiles =>
        _tiles.Values.Select(t => (t.Identity, t.Host)).ToList();

    public MeetingVideoDockWindow(RoomShareDockKind kind = RoomShareDockKind.Meeting)
    {
        _kind = kind;
        // Card width, tile size and tile count all come from the plan for this dock kind. The tile
        // grid's row count is fixed from them here.
        _dockExpandedWidth = RoomShareDockPlan.ExpandedWidth(kind);
        _dockTileWidth = RoomShareDockPlan.TileWidth(kind);
        _dockTileHeight = RoomShareDockPlan.TileHeight(kind);
        _dockMaxTiles = RoomShareDockPlan.MaxTiles(kind);
        // AllowsTransparency is false, so the rounded outline comes from the native window region
        // set in ApplyRegion, not from per-pixel alpha.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;
        Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x16, 0x26));
        Topmost = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;

        // ---------------- capsule ----------------
        _capsuleCamDot = new TextBlock
        {
            Text = "●", FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x91, 0xDB)),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };
        // Shares its count text with _countLabel. SetTiles sets both from the capped list.
        _capsuleCount = new TextBlock
        {
            Text = "0", FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xE3, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };
        _capsuleAvatars = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        };
        var capsuleInner = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0, 8, 0, 8)
        };
        _capsuleInner = capsuleInner;
        // 顶部 grip 点 → 摄像头 → 蓝点 → 分隔线 → 人数 → 参会者头像 → 底部 ‹ 箭头。
        capsuleInner.Children.Add(new InClassIcon
        {
            Icon = "grip", Width = 12, Height = 16,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6F, 0x87, 0x98)),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        });
        capsuleInner.Children.Add(new InClassIcon
        {
            Icon = "cam", Width = 16, Height = 16,
            Foreground = new SolidColorBrush(Color.FromRgb(0xAF, 0xC7, 0xD4)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            IsHitTestVisible = false
        });
        capsuleInner.Children.Add(_capsuleCamDot);
        capsuleInner.Children.Add(new Border
        {
            Width = 16, Height = 1, Margin = new Thickness(0, 6, 0, 6),
            Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false
        });
        capsuleInner.Children.Add(_capsuleCount);
        capsuleInner.Children.Add(_capsuleAvatars);
        capsuleInner.Children.Add(new InClassIcon
        {
            Icon = "chevron-left", Width = 14, Height = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xE3, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            IsHitTestVisible = false
        });

        // The capsule and the card sit in the same root cell, and ApplyCollapsedVisuals keeps only
        // one of them visible.
        _capsule = new Border
        {
            Width = CapsuleWidth,
            Background = new SolidColorBrush(Color.FromRgb(0x10, 0x1D, 0x30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x5D, 0x7D, 0x9F)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22, 0, 0, 22),
            Child = capsuleInner,
            Cursor = Cursors.Hand,
            ToolTip = "展开互动视频",
            Visibility = Visibility.Collapsed
        };
        // The capsule gets the same drag handlers as the header. A press-and-release without
        // movement expands the capsule (see OnDragUp).
        _capsule.MouseLeftButtonDown += OnCapsuleMouseDown;
        _capsule.MouseMove += OnDragMove;
        _capsule.MouseLeftButtonUp += OnDragUp;

        // ---------------- card ----------------
        var head = new Grid
        {
            Height = HeaderHeight,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand
        };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // grip
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // title
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // count
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // collapse

        var grip = new InClassIcon
        {
            Icon = "grip", Width = 12, Height = 16,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6F, 0x87, 0x98)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 6, 0),
            IsHitTestVisible = false
        };
        var titleText = new TextBlock
        {
            Text = "互动视频",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0xEB, 0xF4)),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        _countLabel = new TextBlock
        {
            Text = "0",
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0xA6, 0xB4)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            IsHitTestVisible = false
        };

        var collapseBtn = new System.Windows.Controls.Button
        {
            Width = 26, Height = 26,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = "收起为胶囊",
            Content = new InClassIcon
            {
                Icon = "chevron-right", Width = 14, Height = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(0xAF, 0xC7, 0xD4)),
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        // Collapse goes through SetCollapsed, so the window keeps its right-edge anchor and
        // avatars are built before resizing.
        collapseBtn.Click += (_, _) => SetCollapsed(true);

        Grid.SetColumn(grip, 0);
        Grid.SetColumn(titleText, 1);
        Grid.SetColumn(_countLabel, 2);
        Grid.SetColumn(collapseBtn, 4);
        head.Children.Add(grip);
        head.Children.Add(titleText);
        head.Children.Add(_countLabel);
        head.Children.Add(collapseBtn);

        // The header is the only drag handle while expanded. Its child elements are not
        // hit-testable, so presses on them reach the header grid.
        head.MouseLeftButtonDown += OnHeaderMouseDown;
        head.MouseMove += OnDragMove;
        head.MouseLeftButtonUp += OnDragUp;

        // Rows are Auto sized, so each row takes the height of its tile's label row plus body row
        // plus bottom margin.
        _tileGrid = new Grid();
        // 每块一行，行数 = 最大块数。
        for (var i = 0; i < _dockMaxTiles; i++)
            _tileGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var cardInner = new StackPanel { Margin = new Thickness(7) };
        cardInner.Children.Add(head);
        cardInner.Children.Add(_tileGrid);

        _card = new Border
        {
            Width = _dockExpandedWidth,
            Background = new SolidColorBrush(Color.FromRgb(0x0D, 0x16, 0x26)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x29, 0xB4, 0xCD, 0xDE)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Child = cardInner
        };

        // ---------------- root ----------------
        _root = new Grid();
        _root.Children.Add(_card);
        _root.Children.Add(_capsule);
        Content = _root;

        // Style bits and the region need a native handle, which exists only from SourceInitialized
        // on. The ApplyRegion call inside ApplySize in the constructor returns early for that
        // reason.
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;
            var exStyle = GetWindowLong(h, GWL_EXSTYLE);
            // WS_EX_NOACTIVATE keeps clicks from activating the window. WS_EX_TOOLWINDOW keeps it
            // off the taskbar and out of Alt+Tab.
            exStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
            SetWindowLong(h, GWL_EXSTYLE, exStyle);
            // WDA 排除进远程共享：学员端看不到摄像头窗（与提词卡/语音条一致）。
            // 失败只记日志。
            var wda = TryExcludeFromCapture(h);
            NordeLixLog.D("meeting overlay: 互动视频浮层 WDA 排除 " + (wda ? "OK" : "FAIL"));
            ApplyRegion();
        };

        // At this point _stage is empty, so ApplyTileLayout uses the plan's tile height and
        // ApplyAnchor returns without moving the window.
        ApplyCollapsedVisuals();
        ApplySize();
    }

    /// <summary>
    /// Clears folding and any dragged position. Because _userMoved is false afterwards, the final
    /// ApplyAnchor recomputes both anchors from the defaults.
    /// </summary>
    public void ResetForNewShare()
    {
        _collapsed = false;
        _userMoved = false;
        ApplyCollapsedVisuals();
        ApplySize();
        _anchorRight = null;
        _anchorTop = 0;
        ApplyAnchor();
    }

    // ---------------------------------------------------------------- layout

    public void SetCollapsed(bool collapsed)
    {
        // Called with the state it already has, it only re-anchors, so callers can use it to
        // re-snap after a stage change.
        if (_collapsed == collapsed) { ApplyAnchor(); return; }
        // Records the current right and top offsets before the width changes. ApplyAnchor can then
        // keep the right edge in place while the window narrows or widens.
        CaptureAnchor();
        _collapsed = collapsed;
        if (!collapsed)
        {
            ClearCapsuleAvatars();
        }
        ApplyCollapsedVisuals();
        ApplySize();
        ApplyAnchor();
        // A collapsed capsule is then pinned flush to the stage's right edge. The second
        // ApplyAnchor applies that, keeping the captured top offset.
        if (_collapsed) _anchorRight = 0;
        ApplyAnchor();
        CollapsedChanged?.Invoke();
    }

    /// <summary>
    /// Avatars exist only while collapsed. Expanding empties them so stale children cannot add
    /// height to the measured size.
    /// </summary>
    private void ApplyCollapsedVisuals()
    {
        _card.Visibility = _collapsed ? Visibility.Collapsed : Visibility.Visible;
        _capsule.Visibility = _collapsed ? Visibility.Visible : Visibility.Collapsed;
        if (_collapsed)
        {
            RebuildCapsuleAvatars();
        }
        else
        {
            ClearCapsuleAvatars();
        }
    }

    /// <summary>
    /// Tile height is shared out from the stage height in DIPs. For example, a 720-pixel stage at
    /// scale 1.5 is 480 DIPs; with 3 tiles the height is (480-96-3*18)/3 = 110. That is clamped to
    /// 64..plan height, and the width becomes min(plan width, round(110*4/3)=147).
    /// </summary>
    private void ApplyTileLayout()
    {
        var scale = PixelScales().ScaleY;
        var availableDip = _stage.Height / (scale > 0 ? scale : 1);
        var tileHeight = _dockTileHeight;
        // With no stage yet (height 0) the plan's tile height is used unchanged.
        if (availableDip > 0)
        {
            const double reservedChrome = 96;
            tileHeight = Math.Clamp((availableDip - reservedChrome - _dockMaxTiles * TileLabelHeight) / _dockMaxTiles,
                64, _dockTileHeight);
        }

        _tileHeight = tileHeight;
        var tileWidth = Math.Min(_dockTileWidth, Math.Round(tileHeight * 4 / 3));

        // 昵称条在视频块子行里，行高固定；块本体随可用高度统一缩放。
        foreach (var tile in _tiles.Values)
        {
            // Row 1 of each tile root is the video body. The label row stays at TileLabelHeight.
            tile.Root.RowDefinitions[1].Height = new GridLength(tileHeight);
            tile.Frame.Width = tileWidth;
            tile.Frame.Height = tileHeight;
            tile.Host.Width = tileWidth;
            tile.Host.Height = tileHeight;
        }
    }

    /// <summary>
    /// Measures the root at the target width with unbounded height and uses the result as the
    /// window height, with a 60-DIP floor. The measure calls are invalidated from the innermost
    /// element outward so a changed avatar count is picked up now rather than on the next layout
    /// pass.
    /// </summary>
    private void ApplySize()
    {
        ApplyTileLayout();
        var w = ExpectedWidth;
        _capsuleAvatars.InvalidateMeasure();
        _capsuleInner.InvalidateMeasure();
        _capsule.InvalidateMeasure();
        _card.InvalidateMeasure();
        _root.InvalidateMeasure();
        _root.Measure(new Size(w, double.PositiveInfinity));
        var h = Math.Max(60, Math.Ceiling(_root.DesiredSize.Height));
        Width = w;
        Height = h;
        ApplyRegion();
        ApplyAnchor();
    }

    /// <summary>
    /// Clips the native window to a rounded rectangle in physical pixels. The larger of the
    /// requested and actual size is used so a pending resize is not cut off.
    /// </summary>
    private void ApplyRegion()
    {
        var h = new WindowInteropHelper(this).Handle;
        if (h == IntPtr.Zero) return;
        var (scaleX, scaleY) = PixelScales();
        var px = (int)Math.Round(Math.Max(Width, ActualWidth) * scaleX);
        var py = (int)Math.Round(Math.Max(Height, ActualHeight) * scaleY);
        if (px <= 0 || py <= 0) return;
        var rr = (int)Math.Round((_collapsed ? 22 : 18) * scaleX);
        // CreateRoundRectRgn leaves out the right and bottom edge, hence the +1. The ellipse
        // arguments are diameters, so the radius is doubled. After SetWindowRgn succeeds the
        // system owns the region handle.
        var rgn = CreateRoundRectRgn(0, 0, px + 1, py + 1, rr * 2, rr * 2);
        SetWindowRgn(h, rgn, true);
    }

    /// <summary>
    /// Re-lays out only when the stage height changes, since tile heights and avatar count depend
    /// on height alone. A change of position or width only re-anchors.
    /// </summary>
    public void PositionAt(Int32Rect stage)
    {
        var stageHeightChanged = stage.Height != _lastStageHeight;
        _stage = stage;
        _lastStageHeight = stage.Height;
        if (stageHeightChanged)
        {
            // Rebuilding the avatars before ApplySize lets the measure see the new avatar count
            // for the new height.
            if (_collapsed) RebuildCapsuleAvatars();
            ApplySize();
        }
        ApplyAnchor();
    }

    /// <summary>
    /// Layout and anchoring run again after Show because PixelScales returns 1.0 until the window
    /// has a presentation source. Before the first show, sizes and placement use unscaled values.
    /// </summary>
    public void ShowAtPhysical(Int32Rect stage)
    {
        PositionAt(stage);
        if (!IsVisible) Show();
        var h = new WindowInteropHelper(this).Handle;
        // If the native window is still hidden after Show, it is shown without activation.
        if (h != IntPtr.Zero && !IsWindowVisible(h))
            ShowWindow(h, 4); // SW_SHOWNOACTIVATE
        if (_collapsed) RebuildCapsuleAvatars();
        ApplySize();
    }

    /// <summary>
    /// Only hides the window. Tiles, collapse state and anchors are kept for the next show.
    /// </summary>
    public void HideDock()
    {
        if (IsVisible) Hide();
    }

    /// <summary>
    /// 共享提词卡可见时以其为 Owner，否则断开 Owner；随后置顶。
    /// </summary>
    public void AttachToShare(Window? anchor)
    {
        // Only a visible share card becomes the owner. A hidden or null anchor drops the current
        // owner instead.
        if (anchor != null && anchor.IsVisible)
        {
            if (Owner != anchor)
            {
                // Assigning Owner can throw. The failure is logged and the window still becomes
                // topmost below.
                try { Owner = anchor; }
                catch (Exception ex) { NordeLixLog.D("meeting dock: 共享锚点 Owner 失败 " + ex.Message); }
            }
        }
        else if (Owner != null)
        {
            try { Owner = null; }   // 卡被关闭但本窗还活着 → 断掉对已关 owner 的引用
            catch (Exception ex) { NordeLixLog.D("meeting dock: 脱离 owner 失败 " + ex.Message); }
        }
        if (!Topmost) Topmost = true;
    }

    /// <summary>未贴提词卡时用会议卡当 owner，并取消置顶。</summary>
    public void AttachToMeeting(Window owner)
    {
        // Same pattern as AttachToShare, except the owner is always the given meeting window and
        // topmost is cleared.
        if (Owner != owner)
        {
            try { Owner = owner; }
            catch (Exception ex) { NordeLixLog.D("meeting dock: owner 设置失败 " + ex.Message); }
        }
        if (Topmost) Topmost = false;
    }

    /// <summary>
    /// Device pixels per DIP on each axis, taken from the presentation source's device transform.
    /// Without a source, or with a near-zero value, it falls back to 1.0.
    /// </summary>
    private (double ScaleX, double ScaleY) PixelScales()
    {
        var src = PresentationSource.FromVisual(this);
        var dpiX = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        var dpiY = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
        return (dpiX > 0.0001 ? dpiX : 1.0, dpiY > 0.0001 ? dpiY : 1.0);
    }

    /// <summary>
    /// Converts the current DIP position into pixel offsets from the stage's right and top edges,
    /// floored at 0. For example, with the stage at X=0, W=1920, window Left 1068 DIP and width 204
    /// at scale 1.5, the right offset is 1920-1602-306 = 12.
    /// </summary>
    private void CaptureAnchor()
    {
        if (_stage.Width <= 0) return;
        var (scaleX, scaleY) = PixelScales();
        var leftPx = Left * scaleX;
        var topPx = Top * scaleY;
        _anchorRight = Math.Max(0, (_stage.X + _stage.Width) - leftPx - Width * scaleX);
        _anchorTop = Math.Max(0, topPx - _stage.Y);
    }

    /// <summary>
    /// Turns the anchors into a window position. The right offset is clamped to 0..(stage width
    /// minus window width) and the top offset to 0..(stage height minus window height), so the
    /// window stays inside the stage when the stage shrinks.
    /// </summary>
    private void ApplyAnchor()
    {
        if (_stage.Width <= 0 || _stage.Height <= 0) return;
        var (scaleX, scaleY) = PixelScales();
        var widthPx = Width * scaleX;
        var heightPx = Height * scaleY;
        // Outside mode ignores the anchors. It tries the right of the stage first, then the left
        // if the right side would pass the virtual screen's right edge and the left side starts on
        // screen. If neither fits it keeps the right side, and it always centers vertically.
        if (OutsideCaptureFrame)
        {
            var activeLeft = GetSystemMetrics(76);   // SM_XVIRTUALSCREEN
            var activeWidth = GetSystemMetrics(78);  // SM_CXVIRTUALSCREEN
            var rightX = _stage.X + _stage.Width + (int)Gap;
            var leftX = _stage.X - (int)Math.Ceiling(widthPx) - (int)Gap;
            var dx = rightX + widthPx <= activeLeft + activeWidth ? rightX : (leftX >= activeLeft ? leftX : rightX);
            var dy = _stage.Y + (_stage.Height - heightPx) / 2.0;
            Left = dx / scaleX;
            Top = dy / scaleY;
            return;
        }
        // Until the user drags, both anchors are recomputed on every call, so DPI and collapse
        // changes always land on the defaults.
        if (!_userMoved)
        {
            _anchorRight = RightMargin * scaleX;
            _anchorTop = _kind == RoomShareDockKind.Meeting ? 24.0 * scaleY : Math.Max(0.0, (_stage.Height - heightPx) / 2.0);
        }
        var maxRight = Math.Max(0.0, _stage.Width - widthPx);
        var desiredRight = _anchorRight ?? (RightMargin * scaleX);
        var dockRight = Math.Clamp(desiredRight, 0.0, maxRight);
        var dockTop = Math.Clamp(_anchorTop, 0.0, Math.Max(0.0, _stage.Height - heightPx));
        // Example at scale 1.5 with an expanded card on stage {0,0,1920,1080}: a right offset of
        // 12 and a width of 306 pixels give Left = (1920-12-306)/1.5 = 1068 DIP.
        Left = (double)(_stage.X + _stage.Width - dockRight - widthPx) / scaleX;
        Top = (double)(_stage.Y + dockTop) / scaleY;
    }

    // ---------------------------------------------------------------- drag

    private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on the header do not start a drag.
        if (e.ClickCount > 1) return;
        BeginDrag(sender as FrameworkElement, e);
    }

    private void OnCapsuleMouseDown(object sender, MouseButtonEventArgs e) =>
        BeginDrag(_capsule, e);

    private void BeginDrag(FrameworkElement? handle, MouseButtonEventArgs e)
    {
        // The press is marked handled and the handle captures the mouse, so move and up events
        // keep arriving when the cursor leaves the window.
        if (e.ChangedButton != MouseButton.Left || handle == null) return;
        if (!GetCursorPos(out _dragStartCursor)) return;
        _dragging = true;
        _dragMoved = false;
        _dragHandle = handle;
        var (scaleX, scaleY) = PixelScales();
        _dragStartLeft = (int)Math.Round(Left * scaleX);
        _dragStartTop = (int)Math.Round(Top * scaleY);
        handle.CaptureMouse();
        e.Handled = true;
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging || e.LeftButton != MouseButtonState.Pressed) return;
        if (!GetCursorPos(out var cur)) return;
        var dx = cur.X - _dragStartCursor.X;
        var dy = cur.Y - _dragStartCursor.Y;
        // Once the threshold has been crossed, further moves apply without checking it again, even
        // if the cursor comes back near the start.
        if (!_dragMoved && Math.Abs(dx) + Math.Abs(dy) < DragThreshold) return;
        _dragMoved = true;
        // clamp 限制在 stage 内
        var (scaleX, scaleY) = PixelScales();
        var widthPx = (int)Math.Round(Width * scaleX);
        var heightPx = (int)Math.Round(Height * scaleY);
        // The upper bound is never below the stage origin, so a window larger than the stage is
        // pinned at the stage's top-left.
        var newLeft = Math.Clamp(_dragStartLeft + dx, _stage.X, Math.Max(_stage.X, _stage.X + _stage.Width - widthPx));
        var newTop = Math.Clamp(_dragStartTop + dy, _stage.Y, Math.Max(_stage.Y, _stage.Y + _stage.Height - heightPx));
        Left = (double)newLeft / scaleX;
        Top = (double)newTop / scaleY;
    }

    /// <summary>
    /// A moved drag keeps the new position by storing it as the anchor. A press without movement on
    /// the capsule expands it, while one on the header does nothing more.
    /// </summary>
    private void OnDragUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        try { _dragHandle?.ReleaseMouseCapture(); } catch { /* 略 */ }
        _dragHandle = null;
        if (_dragMoved)
        {
            _userMoved = true;
            CaptureAnchor();
        }
        else if (_collapsed)
        {
            SetCollapsed(false);
        }
    }

    // ---------------------------------------------------------------- content

    /// <summary>主列表更新；超过最大块数的部分截断。</summary>
    public void SetTiles(IReadOnlyList<Tile> tiles)
    {
        // Entries past the plan's maximum are dropped before anything else. The count labels show
        // the capped number.
        var capped = tiles.Take(_dockMaxTiles).ToList();
        // newOrder is true when the capped list has the same identities in the same order as
        // before. In that case only names and mic badges are updated in place, with no rebuild,
        // resize or avatar refresh.
        var newOrder = capped.Count == _model.Count
            && capped.Select(t => t.Identity).SequenceEqual(_model.Select(t => t.Identity), StringComparer.Ordinal);
        _model.Clear();
        _model.AddRange(capped);
        _countLabel.Text = capped.Count.ToString();
        _capsuleCount.Text = capped.Count.ToString();

        if (newOrder)
        {
            foreach (var t in capped)
            {
                if (_tiles.TryGetValue(t.Identity, out var view))
                {
                    view.Name.Text = t.Name;
                    view.Mic.Set(t.MicOn, t.Speaking);
                }
            }
            return; // 名字/麦克风更新不触发大改
        }

        // A view whose identity is gone is removed from the grid. Unloading its host raises
        // TileHostReleased through the handler wired in BuildTile.
        var targetIds = new HashSet<string>(capped.Select(t => t.Identity), StringComparer.Ordinal);
        foreach (var stale in _tiles.Keys.ToList())
        {
            if (targetIds.Contains(stale)) continue;
            _tileGrid.Children.Remove(_tiles[stale].Root);
            _tiles.Remove(stale);
        }

        // Existing views are reused and only their text and badge are updated. New identities get
        // a fresh view, and its host raises TileHostReady once loaded.
        foreach (var t in capped)
        {
            if (_tiles.TryGetValue(t.Identity, out var existing))
            {
                existing.Name.Text = t.Name;
                existing.Mic.Set(t.MicOn, t.Speaking);
                continue;
            }
            var tile = BuildTile(t);
            _tiles[t.Identity] = tile;
            _tileGrid.Children.Add(tile.Root);
        }

        // Rows follow list order. A duplicate identity maps to one view, which ends up in the row
        // of its last occurrence.
        for (var i = 0; i < capped.Count; i++)
        {
            if (_tiles.TryGetValue(capped[i].Identity, out var v))
                Grid.SetRow(v.Root, i);
        }

        // The avatar rebuild does nothing unless collapsed. ApplySize then re-runs
        // ApplyTileLayout, which resizes the new tiles to the shared height and the 4:3 width.
        RebuildCapsuleAvatars();
        ApplySize();
    }

    private TileView BuildTile(Tile tile)
    {
        // The initial 16:9 width here is replaced by the 4:3 width when SetTiles calls ApplySize
        // afterwards.
        var tileHeight = _tileHeight;
        var tileWidth = Math.Min(_dockTileWidth, Math.Round(tileHeight * 16 / 9));
        // 视频块：上方昵称条，下方视频 Host；无视频时显示头像首字 + 连接提示。
        var root = new Grid
        {
            Margin = new Thickness(0, 0, 0, Gap),
            Width = _dockTileWidth
        };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TileLabelHeight) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(tileHeight) });

        var nameRow = new Grid { Height = TileLabelHeight };
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameText = new TextBlock
        {
            Text = tile.Name, FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xB0, 0xC8)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 2),
            IsHitTestVisible = false
        };
        var badge = BrivoDor.UI.SpeakingIndicator.CreateBadge();
        badge.Margin = new Thickness(4, 0, 2, 2);
        badge.IsHitTestVisible = false;
        badge.Set(tile.MicOn, tile.Speaking);
        Grid.SetColumn(nameText, 0);
        Grid.SetColumn(badge, 1);
        nameRow.Children.Add(nameText);
        nameRow.Children.Add(badge);
        Grid.SetRow(nameRow, 0);
        root.Children.Add(nameRow);

        // The host and the placeholder share one cell, and the placeholder is added last so it
        // sits on top. SetTileVideo collapses it when video is present.
        var viewWrap = new Grid
        {
            Width = tileWidth, Height = tileHeight,
            // 透明背景：无视频时也能接收点击。
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var host = new HwndHostVideoView
        {
            Width = tileWidth, Height = tileHeight,
            CornerRadius = 10
        };
        // Loaded and Unloaded fire each time the tile enters or leaves the visual tree, so a
        // controller can see Ready and Released more than once for the same host.
        host.Loaded += (_, _) => TileHostReady?.Invoke(tile.Identity, host);
        host.Unloaded += (_, _) => TileHostReleased?.Invoke(tile.Identity, host);
        var placeholder = new Grid
        {
            Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x19, 0x27))
        };
        placeholder.Children.Add(new Ellipse
        {
            Width = 44, Height = 44,
            Fill = new SolidColorBrush(Color.FromRgb(0x24, 0x40, 0x5A)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        var initial = new TextBlock
        {
            Text = FirstChar(tile.Name), FontSize = 20, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        placeholder.Children.Add(initial);
        var status = new TextBlock
        {
            Text = "正在连接视频…", FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9F, 0xB0, 0xC8)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8),
            IsHitTestVisible = false
        };
        placeholder.Children.Add(status);
        viewWrap.Children.Add(host);
        viewWrap.Children.Add(placeholder);
        // The click is raised on button release over the frame, with no check that the press began
        // there.
        viewWrap.MouseLeftButtonUp += (_, _) => TileClicked?.Invoke(tile.Identity);
        Grid.SetRow(viewWrap, 1);
        root.Children.Add(viewWrap);

        return new TileView
        {
            Identity = tile.Identity,
            Root = root,
            Frame = viewWrap,
            Host = host,
            Placeholder = placeholder,
            Initial = initial,
            Status = status,
            Name = nameText,
            Mic = badge
        };
    }

    /// <summary>诊断：某身份当前的展示名 / 状态文案。</summary>
    public string? TileDisplayName(string identity) =>
        _tiles.TryGetValue(identity, out var tile) ? tile.Name.Text : null;

    public string? TileStatusText(string identity) =>
        _tiles.TryGetValue(identity, out var tile) ? tile.Status.Text : null;

    /// <summary>
    /// Unknown identities are ignored. SetTileVideo later overwrites this text with its own status
    /// wording.
    /// </summary>
    public void SetTileStatus(string identity, string status)
    {
        if (_tiles.TryGetValue(identity, out var tile)) tile.Status.Text = status;
    }

    public void SetTileVideo(string identity, bool hasVideo, string name, bool standby = false, bool cameraOff = false)
    {
        if (!_tiles.TryGetValue(identity, out var tile)) return;
        // Hidden, not Collapsed, keeps the host's layout slot while there is no video.
        tile.Host.Visibility = hasVideo ? Visibility.Visible : Visibility.Hidden;
        // 有视频时隐藏首字占位与连接提示。
        tile.Placeholder.Visibility = hasVideo ? Visibility.Collapsed : Visibility.Visible;
        tile.Status.Visibility = hasVideo ? Visibility.Collapsed : Visibility.Visible;
        // Camera-off takes precedence over standby, and standby over the default connecting text.
        tile.Status.Text = cameraOff
            ? "摄像头已关闭"
            : standby
                ? "视频开 · 待连接"
                : "正在连接视频…";
        tile.Name.Text = name;
        tile.Initial.Text = FirstChar(name);
    }

    private static string FirstChar(string name)
    {
        // A null or blank name gives "?". Otherwise the first UTF-16 character of the trimmed
        // name, upper-cased with invariant culture.
        var trimmed = (name ?? "").Trim();
        return trimmed.Length == 0 ? "?" : trimmed[..1].ToUpperInvariant();
    }

    /// <summary>
    /// Picks one of six fixed colors from a string hash of the identity, so the same identity gets
    /// the same color on every rebuild.
    /// </summary>
    private static Brush AvatarBrush(string identity)
    {
        Color[] colors =
        [
            Color.FromRgb(0x3E, 0x6F, 0x8F),
            Color.FromRgb(0x5B, 0x6F, 0x9E),
            Color.FromRgb(0x6F, 0x5B, 0x8E),
            Color.FromRgb(0x8E, 0x6F, 0x5B),
            Color.FromRgb(0x4F, 0x8E, 0x7A),
            Color.FromRgb(0x8E, 0x5B, 0x6F)
        ];
        var hash = 0;
        foreach (var ch in identity) hash = unchecked(hash * 31 + ch);
        return new SolidColorBrush(colors[Math.Abs(hash) % colors.Length]);
    }

    /// <summary>最多 5 枚头像，stage 较矮时按高度减少。</summary>
    private void RebuildCapsuleAvatars()
    {
        if (!_collapsed) return;
        _capsuleAvatars.Children.Clear();
        var scale = PixelScales().ScaleY;
        var stageHeightDip = _stage.Height / (scale > 0 ? scale : 1);
        // Avatar count shrinks with stage height. At 480 DIPs (480-116)/38 = 9.5, clamped to 5; at
        // 300 DIPs it is 4; below 154 DIPs it is 0. With no stage height yet it allows 5.
        var maxAvatars = stageHeightDip > 0
            ? Math.Clamp((int)((stageHeightDip - 116) / 38), 0, 5)
            : 5;
        foreach (var tile in _model.Take(maxAvatars))
        {
            _capsuleAvatars.Children.Add(new Border
            {
                Width = 34, Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = AvatarBrush(tile.Identity),
                Margin = new Thickness(0, 4, 0, 0),
                ToolTip = tile.Name,
                Child = new TextBlock
                {
                    Text = FirstChar(tile.Name),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
        }
    }

    private void ClearCapsuleAvatars() => _capsuleAvatars.Children.Clear();

    /// <summary>
    /// Re-applies the region whenever the actual size changes, since ApplyRegion sizes it from
    /// ActualWidth and ActualHeight as well.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        ApplyRegion();
    }

    /// <summary>
    /// Input record for SetTiles. Tiles are matched across updates by Identity alone.
    /// </summary>
    public sealed class Tile
    {
        /// <summary>LiveKit 身份。</summary>
        public required string Identity;
        public required string Name;
        /// <summary>是否本机参会者。</summary>
        public bool IsLocal;
        /// <summary>麦克风；null=未知，留中性灰不强判。</summary>
        public bool? MicOn;
        /// <summary>是否正在说话。</summary>
        public bool Speaking;
    }

    /// <summary>
    /// Keeps the elements of one built tile so later updates can change them in place without
    /// searching the visual tree.
    /// </summary>
    private sealed class TileView
    {
        public required string Identity;
        public required Grid Root;
        public required Grid Frame;
        public required HwndHostVideoView Host;
        public required Grid Placeholder;
        public required TextBlock Initial;
        public required TextBlock Status;
        public required TextBlock Name;
        public required BrivoDor.UI.MicSpeakingBadge Mic;
    }

    /// <summary>
    /// Field order matches the Win32 POINT that GetCursorPos fills: two 32-bit screen coordinates
    /// in physical pixels.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }
}
