/*
 * Lays out meeting members as a paged grid of cards inside a host Grid that sits in a
 * ScrollViewer, and keeps one cached cell per member Id across layouts. Apply is the entry point.
 * It sorts members by role and recent speech, takes the current page's slice, and sizes cards from
 * the viewport. It then drops cells that left the page, updates or creates the rest, places them
 * in a gapped grid and reconciles video. Video goes through the AttachVideo/DetachVideo callbacks
 * with each cell's native host handle, and each cell's Attached field records what was handed out.
 * A signature string lets an unchanged layout skip rebuilding, and a viewport without size defers
 * Apply to the dispatcher.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrivoDor.UI;

/// <summary>成员视频墙：按页把成员格排进网格，每格为视频画面 / 名字头像占位，叠名字+静音/举手指示。</summary>
public sealed class RoomMemberWall
{
    /// <summary>
    /// PageSize equals MaxRows times MaxColumns, so a full page fills three rows of two.
    /// </summary>
    public const int PageSize = 6;
    public const int MaxRows = 3;
    public const int MaxColumns = 2;
    /// <summary>
    /// Viewports narrower than this switch to compact padding, gaps, corner radius and avatar cap.
    /// </summary>
    public const double CompactWidth = 600;
    public const double PaddingCompact = 8;
    public const double PaddingRegular = 16;
    public const double GapXCompact = 14;
    public const double GapXRegular = 20;
    public const double GapYCompact = 18;
    public const double GapYRegular = 24;
    public const double CardCornerCompact = 12;
    public const double CardCornerRegular = 16;
    public const int CardAspectWidth = 4;
    public const int CardAspectHeight = 3;
    /// <summary>
    /// Subtracted from the card width in AvatarSize, 18px per side.
    /// </summary>
    public const double AvatarInset = 36;
    public const double AvatarMin = 48;
    public const double AvatarMaxCompact = 64;
    public const double AvatarMaxRegular = 76;
    /// <summary>
    /// Height of the name strip at the card bottom; UpdateCellContent caps it by the card's inner
    /// height.
    /// </summary>
    private const double OverlayHeightCompact = 26;
    private const double OverlayHeightRegular = 30;

    /// <summary>
    /// Indexed by a hash of the member Id in AvatarBrush, so a given Id maps to the same colour on
    /// every update.
    /// </summary>
    private static readonly System.Windows.Media.Color[] AvatarPalette =
    [
        System.Windows.Media.Color.FromRgb(79, 124, 255),
        System.Windows.Media.Color.FromRgb(122, 92, 255),
        System.Windows.Media.Color.FromRgb(14, 165, 164),
        System.Windows.Media.Color.FromRgb(224, 103, 58),
        System.Windows.Media.Color.FromRgb(194, 77, 142),
        System.Windows.Media.Color.FromRgb(47, 158, 68),
        System.Windows.Media.Color.FromRgb(217, 155, 28),
        System.Windows.Media.Color.FromRgb(91, 107, 140),
    ];
    /// <summary>
    /// Frozen so a single instance can be shared by every cell.
    /// </summary>
    private static readonly System.Windows.Media.Brush CardBgBrush = Frozen(System.Windows.Media.Color.FromRgb(15, 26, 43));
    private static readonly System.Windows.Media.Brush CardRingIdleBrush = Frozen(System.Windows.Media.Color.FromArgb(20, 255, 255, 255));
    private static readonly System.Windows.Media.Brush CardRingSpeakingBrush = Frozen(System.Windows.Media.Color.FromRgb(0, 145, 219));
    private static readonly System.Windows.Media.Brush OverlayGradientBrush = CreateOverlayGradient();

    private readonly ScrollViewer _scroll;
    private readonly Grid _host;
    private readonly TextBlock _empty;
    /// <summary>
    /// Keyed by member Id with ordinal comparison; after a full Apply it holds only the current
    /// page's cells, because stale ones are removed.
    /// </summary>
    private readonly Dictionary<string, Cell> _cells = new(StringComparer.Ordinal);
    /// <summary>
    /// Set while a deferred Apply is queued, so repeated calls queue only one.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Tracks whether the placeholder text is currently a child of the host grid.
    /// </summary>
    private bool _hasEmpty;
    /// <summary>
    /// Last layout signature; ClearAll resets it to empty, which never matches a built signature,
    /// so the next Apply rebuilds.
    /// </summary>
    private string _signature = "";

    /// <summary>成员区的一格；新建后缓存，每次重排只改属性，不再整个销毁重建。</summary>
    private sealed class Cell
    {
        public string Id = "";
        public bool IsLocal;
        public Grid Root = null!;
        public Border CardBg = null!;
        public Border Ring = null!;
        public Grid Media = null!;
        public HwndHostVideoView VideoHost = null!;
        public Grid Avatar = null!;
        public Ellipse AvatarCircle = null!;
        public TextBlock Initial = null!;
        public Border Overlay = null!;
        public StackPanel StateRow = null!;
        public TextBlock Name = null!;
        public MicSpeakingBadge? MicBadge;
        public TextBlock? HandText;
        /// <summary>
        /// Mirrors HasVideo from the last update; drives SyncCell and the viewport clipping.
        /// </summary>
        public bool WantVideo;
        /// <summary>
        /// Handle last passed to AttachVideo, or zero; SyncCell compares it with the host's current
        /// handle to detect a re-hosted window.
        /// </summary>
        public nint Attached;
    }

    /// <summary>
    /// The scroll viewer supplies viewport size and clipping bounds; the host grid receives the
    /// cards, and its parent element gets height and bottom margin adjustments.
    /// </summary>
    public RoomMemberWall(ScrollViewer scroll, Grid host)
    {
        _scroll = scroll;
        _host = host;
        _empty = new TextBlock
        {
            Text = "等待成员加入…",
            FontSize = 16,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 168, 178)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // 视窗一变化就按视口隐藏滚出外的视频区。
        _scroll.ScrollChanged += (_, _) => UpdateVideoClipping();
        // Resizing changes the visible height as well as positions, so both events rerun the
        // visibility pass.
        _scroll.SizeChanged += (_, _) => UpdateVideoClipping();
    }

    /// <summary>
    /// Holds the last list given to Apply; the deferred retry re-applies it.
    /// </summary>
    public IReadOnlyList<MemberWallItem> Items { get; private set; } = Array.Empty<MemberWallItem>();
    /// <summary>网格触发视频附着（参会者 + 宿主/主持窗口）。</summary>
    public Action<string, bool, nint>? AttachVideo { get; set; }
    /// <summary>网格触发视频卸载。</summary>
    public Action<string, bool, nint>? DetachVideo { get; set; }
    /// <summary>
    /// Raised only by PrevPage/NextPage, which change Page without relaying out; the new page
    /// appears only when Apply runs again.
    /// </summary>
    public event Action? PageChanged;

    /// <summary>当前页码（0 起）。</summary>
    public int Page { get; private set; }
    /// <summary>
    /// Derived from Items, so it reflects the list of the last Apply.
    /// </summary>
    public int PageCount => MemberWallPageCount(Items.Count);
    public bool Compact { get; private set; }
    /// <summary>宿主注入的页码菜单自动布局：按当前触发器测量底部参考线，并定位主持/成员页码菜单。</summary>
    public Func<int, int, bool, double>? PagerSync { get; set; }
    /// <summary>当前分页控件占用的底部安全区高度，成员网格需为它让出独立空间。</summary>
    public double BottomReserve { get; private set; }
    /// <summary>测试用：已创建并缓存的成员格数量（按 Id 复用时保持稳定）。</summary>
    public int CellCount => _cells.Count;
    /// <summary>测试用：要求显示视频（非头像兜底）的成员格数量。</summary>
    public int VideoCellCount => _cells.Values.Count(c => c.WantVideo);

    public void PrevPage()
    {
        // No-op on the first page, and no event is raised.
        if (Page <= 0) return;
        Page--;
        PageChanged?.Invoke();
    }

    public void NextPage()
    {
        // No-op on the last page, which is also page 0 when Items is empty.
        if (Page >= PageCount - 1) return;
        Page++;
        PageChanged?.Invoke();
    }

    /// <summary>按成员数与紧凑模式决定列数：单人一列，紧凑模式下两人也是一列，其余两列。</summary>
    public static int MemberWallColumns(int count, bool compact) =>
        count <= 1 ? 1 : compact && count <= 2 ? 1 : MaxColumns;

    /// <summary>
    /// Ceiling division with a floor of one page: 0 members gives 1, 6 gives 1, 7 gives 2, 13 gives
    /// 3.
    /// </summary>
    public static int MemberWallPageCount(int count) => Math.Max(1, (count + PageSize - 1) / PageSize);

    /// <summary>
    /// Splits the width left after outer padding and inter-column gaps; e.g. regular, 800px, 2
    /// columns gives (800 - 32 - 20) / 2 = 374. Columns are clamped to 1..2 and a negative result
    /// becomes 0.
    /// </summary>
    public static double CardWidth(double availableWidth, int columns, bool compact)
    {
        var pad = compact ? PaddingCompact : PaddingRegular;
        var gapX = compact ? GapXCompact : GapXRegular;
        var safeColumns = Math.Clamp(columns, 1, MaxColumns);
        return Math.Max(0, (availableWidth - 2 * pad - (safeColumns - 1) * gapX) / safeColumns);
    }

    /// <summary>
    /// Same split vertically; e.g. regular, 600px, 3 rows gives (600 - 32 - 48) / 3 ≈ 173.3.
    /// </summary>
    public static double CardHeight(double availableHeight, int rows, bool compact)
    {
        var pad = compact ? PaddingCompact : PaddingRegular;
        var gapY = compact ? GapYCompact : GapYRegular;
        var safeRows = Math.Clamp(rows, 1, MaxRows);
        return Math.Max(0, (availableHeight - 2 * pad - (safeRows - 1) * gapY) / safeRows);
    }

    /// <summary>
    /// Fits a 4:3 card into the slot: the width is the smaller of the slot width and height × 4/3,
    /// and the height follows from it. With the examples above, 173.3 × 4/3 ≈ 231.1 &lt; 374, so
    /// the card is about 231 × 173.
    /// </summary>
    public static Size CardSize(double availableWidth, double availableHeight, int columns, int rows, bool compact)
    {
        var width = CardWidth(availableWidth, columns, compact);
        var height = CardHeight(availableHeight, rows, compact);
        var cardWidth = Math.Min(width, height * CardAspectWidth / CardAspectHeight);
        return new Size(cardWidth, cardWidth * CardAspectHeight / CardAspectWidth);
    }

    /// <summary>头像区直径：卡宽减左右各 18px 内边距，夹在 [48, 紧凑/常规上限]。</summary>
    public static double AvatarSize(double cardWidth, bool compact) =>
        Math.Clamp(cardWidth - AvatarInset, AvatarMin, compact ? AvatarMaxCompact : AvatarMaxRegular);

    /// <summary>排序优先级：主持最前、管理员其次、本地成员再次、其余靠后。</summary>
    public static int Priority(bool isHost, bool isAdmin, bool isLocal)
    {
        if (isHost) return 0;
        if (isAdmin) return 1;
        return isLocal ? 2 : 3;
    }

    /// <summary>返回按优先级排序（发言时间新→旧）后的成员下标数组。</summary>
    public static int[] OrderIndices(IReadOnlyList<MemberWallItem> list)
    {
        var indices = new int[list.Count];
        for (var i = 0; i < indices.Length; i++) indices[i] = i;
        Array.Sort(indices, (a, b) =>
        {
            var pa = Priority(list[a].IsHost, list[a].IsAdmin, list[a].IsLocal);
            var pb = Priority(list[b].IsHost, list[b].IsAdmin, list[b].IsLocal);
            if (pa != pb) return pa.CompareTo(pb);
            var ta = list[a].LastSpokeAtMs;
            var tb = list[b].LastSpokeAtMs;
            if (ta != tb) return tb.CompareTo(ta);
            return a.CompareTo(b);
        });
        return indices;
    }

    /// <summary>
    /// 对外入口（也是按 Id 复用的真正实现）：当前页的现有成员在此更新、新成员在此新建，Id 不在当前页中的单元格会被撤掉，不会整个销毁重建。
    /// </summary>
    public void Apply(IReadOnlyList<MemberWallItem> people, bool force = false)
    {
        // Stored before any early return so a deferred retry lays out the latest list.
        Items = people;
        // With no members, the page is reset, the pager is told page 0 of 1, all cells are
        // detached and removed, and the placeholder is shown.
        if (people.Count == 0)
        {
            Page = 0;
            BottomReserve = PagerSync?.Invoke(0, 1, Compact) ?? BottomReserve;
            ClearAll();
            ShowEmpty();
            return;
        }
        // ViewportWidth/Height read 0 before the scroll viewer has measured, so the actual size is
        // used as a fallback.
        var viewportWidth = _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : _scroll.ActualWidth;
        var viewportHeight = _scroll.ViewportHeight > 0 ? _scroll.ViewportHeight : _scroll.ActualHeight;
        // Still no size: cells stay as they are and Apply is retried at Loaded priority.
        if (viewportWidth <= 0 || viewportHeight <= 0)
        {
            ScheduleLayout(force);
            return;
        }

        var order = OrderIndices(people);
        var pageCount = MemberWallPageCount(people.Count);
        // Clamps the page after the list shrinks; e.g. on page 2 with members dropping to 6 there
        // is one page, so Page becomes 0.
        if (Page > pageCount - 1) Page = pageCount - 1;
        if (Page < 0) Page = 0;
        var startSlot = Page * PageSize;
        var endSlot = Math.Min(startSlot + PageSize, people.Count);
        var pageItems = new List<MemberWallItem>(endSlot - startSlot);
        // Takes the page slice in sorted order; e.g. 8 members on page 1 takes sorted slots 6 and
        // 7.
        for (var slot = startSlot; slot < endSlot; slot++) pageItems.Add(people[order[slot]]);

        Compact = viewportWidth < CompactWidth;
        var compact = Compact;
        // Queried before sizing because the returned reserve is subtracted from the height the
        // cards may use.
        BottomReserve = PagerSync?.Invoke(Page, pageCount, compact) ?? BottomReserve;
        var gapX = compact ? GapXCompact : GapXRegular;
        var gapY = compact ? GapYCompact : GapYRegular;
        var cardCornerRadius = compact ? CardCornerCompact : CardCornerRegular;
        // Based on the total member count, so every page uses the same column count; rows come
        // from this page's items, e.g. 5 items in 2 columns make 3 rows.
        var columns = MemberWallColumns(people.Count, compact);
        var rows = Math.Max(1, (pageItems.Count + columns - 1) / columns);
        var size = CardSize(viewportWidth, Math.Max(0, viewportHeight - BottomReserve), columns, rows, compact);
        var cardW = size.Width;
        var cardH = size.Height;
        // Also limits the avatar to the card height minus 34, but never below GapYRegular (24);
        // e.g. cardH 60 caps it at 26.
        var avatarSize = Math.Min(AvatarSize(cardW, compact), Math.Max(GapYRegular, cardH - 34));
        // Degenerate card size: cells are detached and removed and the pager is reset, but no
        // placeholder is shown.
        if (cardW <= 0 || cardH <= 0)
        {
            BottomReserve = PagerSync?.Invoke(0, 1, compact) ?? BottomReserve;
            ClearAll();
            return;
        }

        // 网格区底部为分页控件让出空间。
        _host.MinHeight = 0;
        // The host's parent fills the viewport less the reserve and carries a bottom margin of the
        // reserve, so the pager keeps its own strip below the cards.
        if (_host.Parent is FrameworkElement area)
        {
            area.MinHeight = Math.Max(0, viewportHeight - BottomReserve);
            area.Margin = new Thickness(0, 0, 0, Math.Max(0, BottomReserve));
        }
        // Covers page, grid geometry rounded to whole pixels and each visible member's shown
        // fields in page order. Sub-pixel resizes therefore leave it unchanged, while any reorder
        // or state change alters it.
        var signature = $"{Page}/{pageCount}:{columns}:{Math.Round(cardW)}x{Math.Round(cardH)}:{Math.Round(avatarSize)}:{Math.Round(cardCornerRadius)}|" +
            string.Join("|", pageItems.Select(p => $"{p.Id}:{p.Name}:{p.MicMuted}:{p.Hand}:{p.Speaking}:{p.HasVideo}"));
        // Skips the rebuild only if the signature matches, the cell count agrees and force is not
        // set.
        if (!force && signature == _signature && _cells.Count == pageItems.Count)
        {
            // 没有任何展示变化，但之前挂在别处的视频可能需要重新附着：每次布局都对账一次。
            SyncVideoAttachments();
            return;
        }
        _signature = signature;
        HideEmpty();

        // 增量复用：现有成员的视频附着保持不动，只撤掉并移除离开当前页的格子。
        var presentIds = new HashSet<string>(pageItems.Select(p => p.Id), StringComparer.Ordinal);
        // Snapshot with ToList because entries are removed from _cells inside the loop.
        foreach (var staleId in _cells.Keys.Where(id => !presentIds.Contains(id)).ToList())
        {
            var stale = _cells[staleId];
            // Detached before removal, so DetachVideo gets the recorded handle; Attached is then
            // zero, and the later Unloaded handler finds nothing to detach.
            DetachCell(stale);
            RemoveFromParent(stale.Root);
            _cells.Remove(staleId);
        }

        // 现有成员：只更新属性与可见性，Grid 内保持原位，视频连续不断流。
        var cells = new List<Cell>(pageItems.Count);
        // Reused cells keep their place in the host grid; only new cells are added, by Arrange.
        cells.AddRange(pageItems.Select(item => UpdateCell(item, cardW, cardH, cardCornerRadius, avatarSize, compact)));
        Arrange(cells, columns, cardW, cardH, gapX, gapY);
        // Attachment runs after arranging, since a host only has a handle once it is loaded;
        // clipping runs last on the final positions.
        SyncVideoAttachments();
        UpdateVideoClipping();
    }

    /// <summary>把每个格子的视频附着与其当前状态对齐；格子自身的 Loaded 也会触发同样的对账。</summary>
    public void SyncVideoAttachments()
    {
        // Cells whose host has no handle yet are skipped here; their Loaded handler repeats the
        // same reconciliation.
        foreach (var cell in _cells.Values) SyncCell(cell);
    }

    /// <summary>撤掉所有格子的视频附着。</summary>
    public void DetachAll()
    {
        foreach (var cell in _cells.Values) DetachCell(cell);
    }

    /// <summary>按数据刷新单个格子的呈现内容（视频/头像、名字、静音标签、举手标签、尺寸、圆角）。</summary>
    private static void UpdateCellContent(Cell cell, MemberWallItem item, double cardW, double cardH, double cardCornerRadius, double avatarSize, bool compact)
    {
        cell.Id = item.Id;
        cell.IsLocal = item.IsLocal;
        cell.Root.Width = cardW;
        cell.Root.Height = cardH;
        // The 2px inset keeps media inside the 1–2px ring border.
        cell.Media.Margin = new Thickness(2);        // 内容层不盖卡片边框
        // Card height minus the 2px top and bottom inset. The name strip takes up to 26 or 30px of
        // it, and the video host gets the rest; e.g. regular cardH 173 gives 169, a 30px strip and
        // 139px of video.
        var overlayHeight = Math.Max(0, cardH - 4);
        var avatarCanvasHeight = Math.Min(compact ? OverlayHeightCompact : OverlayHeightRegular, overlayHeight);
        var mediaHeight = Math.Max(0, overlayHeight - avatarCanvasHeight);
        var cornerRadius = new CornerRadius(cardCornerRadius);
        cell.CardBg.CornerRadius = cornerRadius;
        cell.Ring.CornerRadius = cornerRadius;
        // Speaking cards get the blue 2px ring, all others the faint 1px ring.
        cell.Ring.BorderBrush = item.Speaking ? CardRingSpeakingBrush : CardRingIdleBrush;
        cell.Ring.BorderThickness = new Thickness(item.Speaking ? 2 : 1);
        cell.Overlay.Height = avatarCanvasHeight;
        cell.Overlay.Margin = new Thickness(2, 0, 2, 2);
        // Bottom corners shrink by 2 so the strip nests inside the card's rounded corners despite
        // the 2px inset.
        cell.Overlay.CornerRadius = new CornerRadius(0, 0, Math.Max(0, cardCornerRadius - 2), Math.Max(0, cardCornerRadius - 2));
        cell.Name.Text = item.Name;
        // E.g. card width 231 leaves 231 - 76 = 155px for the name, never less than 24.
        cell.Name.MaxWidth = Math.Max(GapYRegular, cardW - AvatarMaxRegular);
        cell.Initial.Text = FirstChar(item.Name);
        // E.g. a 76px avatar gets round(28.88) + 2 = 31pt.
        cell.Initial.FontSize = Math.Round(avatarSize * 0.38) + 2;
        cell.AvatarCircle.Fill = AvatarBrush(item.Id);
        cell.Avatar.Width = avatarSize;
        cell.Avatar.Height = avatarSize;
        cell.VideoHost.Height = mediaHeight;
        cell.VideoHost.CornerRadius = cardCornerRadius;
        // Hidden keeps the video host's layout slot, while the avatar collapses;
        // UpdateVideoClipping later overrides this for cells that want video.
        cell.VideoHost.Visibility = item.HasVideo ? Visibility.Visible : Visibility.Hidden;
        cell.Avatar.Visibility = item.HasVideo ? Visibility.Collapsed : Visibility.Visible;
        // Only records the wish; the actual attach or detach happens in SyncCell.
        cell.WantVideo = item.HasVideo;
        // 名字右侧的麦克风状态小标记，发言时一并提示。
        if (item.MicMuted is { } micMuted)
        {
            if (cell.MicBadge is null)
            {
                cell.MicBadge = SpeakingIndicator.CreateBadge();
                cell.MicBadge.Margin = new Thickness(4, 0, 0, 0);
                cell.StateRow.Children.Insert(Math.Min(1, cell.StateRow.Children.Count), cell.MicBadge);
            }
            // Set receives "mic on", which is the inverse of muted, together with the speaking
            // flag.
            cell.MicBadge.Set(!micMuted, item.Speaking);
        }
        else if (cell.MicBadge is not null) cell.MicBadge.Set(null, false);
        if (item.Hand)
        {
            // Created once, added to the row once, and afterwards only its visibility is toggled.
            cell.HandText ??= new TextBlock { Text = "✋", FontSize = 13, Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            if (!cell.StateRow.Children.Contains(cell.HandText)) cell.StateRow.Children.Add(cell.HandText);
            cell.HandText.Visibility = Visibility.Visible;
        }
        else if (cell.HandText is not null) cell.HandText.Visibility = Visibility.Collapsed;
    }

    private Cell CreateCell()
    {
        // Children are stacked as backdrop, media, name strip and ring, so the ring draws above
        // everything; every layer but media ignores hit testing.
        var root = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };

        var backdrop = new Border { Background = CardBgBrush, IsHitTestVisible = false };

        // 媒体层：Video/Avatar 区域，视频推送到它，避免越过名字行。
        var media = new Grid { ClipToBounds = true };
        var videoHost = new HwndHostVideoView { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };

        // 头像占位：按身份取色的圆底 + 昵称首字母；没视频画面时显示。
        var avatar = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        var avatarCircle = new Ellipse
        {
            Stroke = System.Windows.Media.Brushes.Transparent,
            StrokeThickness = 0,
        };
        var initial = new TextBlock { FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        avatar.Children.Add(avatarCircle);
        avatar.Children.Add(initial);

        media.Children.Add(videoHost);
        media.Children.Add(avatar);

        // 昵称条：贴在卡片底部的渐变底色，名字与状态标记横排居中。
        var overlay = new Border
        {
            Background = OverlayGradientBrush,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        var stateRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { FontSize = 14, Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = System.Windows.TextWrapping.NoWrap };
        stateRow.Children.Add(name);
        overlay.Child = stateRow;

        var ring = new Border
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = CardRingIdleBrush,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };

        root.Children.Add(backdrop);
        root.Children.Add(media);
        root.Children.Add(overlay);
        root.Children.Add(ring);

        var cell = new Cell
        {
            Root = root, CardBg = backdrop, Ring = ring, Media = media, VideoHost = videoHost,
            Avatar = avatar, AvatarCircle = avatarCircle, Initial = initial,
            Overlay = overlay, StateRow = stateRow, Name = name,
        };

        // 错过初次视口布局时，视频宿主 Loaded 会立即重试；卸载只兜底撤自己这个 HWND（旧页面 Unloaded 可能在迭代后才触发）。
        videoHost.Loaded += (_, _) => SyncCell(cell);
        // Detaches only if the host has no handle or still holds the recorded one. A different
        // nonzero handle leaves the recorded attachment for SyncCell to replace.
        videoHost.Unloaded += (_, _) =>
        {
            var current = videoHost.Handle;
            if (current != nint.Zero && current != cell.Attached) return;
            DetachCell(cell);
        };
        return cell;
    }

    /// <summary>按 Id 复用已有单元格：存在就更新，不存在才新建。</summary>
    private Cell UpdateCell(MemberWallItem item, double cardW, double cardH, double cardCornerRadius, double avatarSize, bool compact)
    {
        // New cells are stored under the member Id before their content is filled.
        if (!_cells.TryGetValue(item.Id, out var cell))
        {
            cell = CreateCell();
            _cells[item.Id] = cell;
            cell.Id = item.Id;
        }
        UpdateCellContent(cell, item, cardW, cardH, cardCornerRadius, avatarSize, compact);
        return cell;
    }

    /// <summary>把单元排进 Grid：从第 2 排起最后一个落单时横向占满整行并居中。</summary>
    private void Arrange(List<Cell> cells, int columns, double cardW, double cardH, double gapX, double gapY)
    {
        // Cards occupy even grid indices, with gap tracks between them. If there are several
        // columns and the last row holds one card, that card spans every track and is centred.
        // E.g. 5 cards in 2 columns: card 4 goes to row 4, column 0, span 3.
        var rows = Math.Max(1, (cells.Count + columns - 1) / columns);
        ApplyGridDefinitions(rows, columns, cardW, cardH, gapX, gapY);
        int lastRowCols = cells.Count - (rows - 1) * columns;
        for (var i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            var r = i / columns;
            var solo = columns > 1 && lastRowCols == 1 && r == rows - 1;
            Grid.SetRow(cell.Root, r * 2);
            Grid.SetColumn(cell.Root, solo ? 0 : (i % columns) * 2);
            Grid.SetColumnSpan(cell.Root, solo ? columns * 2 - 1 : 1);
            cell.Root.HorizontalAlignment = solo ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            // Only newly created cells are added; existing ones are moved by their attached row
            // and column values.
            if (cell.Root.Parent is null) _host.Children.Add(cell.Root);
        }
    }

    /// <summary>行列两用：偶数下标为单元、奇数为间隔。</summary>
    private void ApplyGridDefinitions(int rows, int columns, double cardW, double cardH, double gapX, double gapY)
    {
        // Rebuilt on every arrange with fixed pixel sizes; e.g. 3 rows give card, gap, card, gap,
        // card.
        _host.RowDefinitions.Clear();
        for (var r = 0; r < rows; r++)
        {
            if (r > 0) _host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(gapY) });
            _host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(cardH) });
        }
        _host.ColumnDefinitions.Clear();
        for (var c = 0; c < columns; c++)
        {
            if (c > 0) _host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gapX) });
            _host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardW) });
        }
    }

    /// <summary>把单元的当前视频承载体与视频附着对齐：要视频则按 Handle 附着/重挂（含重排后 Handle 变化场景），否则撤掉旧附着。</summary>
    private void SyncCell(Cell cell)
    {
        // Cells that no longer want video lose any attachment immediately.
        if (!cell.WantVideo) { DetachCell(cell); return; }
        var handle = cell.VideoHost.Handle;
        if (handle == nint.Zero) return;                    // 还没 Loaded，等下一次布局
        if (cell.Attached == handle) return;
        // The old attachment is removed before the new handle is attached, and Attached is updated
        // only after the callback.
        if (cell.Attached != nint.Zero) DetachCell(cell);   // 宿主窗口迁移过，先撤旧的
        AttachVideo?.Invoke(cell.Id, cell.IsLocal, handle);
        cell.Attached = handle;
    }

    /// <summary>按滚动视口隐藏滚出可见范围的视频区，只处理要显示视频的格子。</summary>
    private void UpdateVideoClipping()
    {
        if (_cells.Count == 0) return;
        // Uses the scroll viewer's full height as the visible band.
        var viewport = _scroll.ActualHeight;
        if (viewport <= 0) return;
        foreach (var cell in _cells.Values)
        {
            if (!cell.WantVideo) continue;
            Point wp;
            // TranslatePoint throws when the host shares no visual ancestor with the scroll
            // viewer, e.g. while it is detached; such cells are skipped.
            try { wp = cell.VideoHost.TranslatePoint(new Point(0, 0), _scroll); }
            catch { continue; }
            var h = cell.VideoHost.ActualHeight > 0 ? cell.VideoHost.ActualHeight : cell.VideoHost.Height;
            // Visible on any vertical overlap with the band; e.g. a viewport of 500 and a host at
            // -150 with height 139 ends at -11, so it is hidden.
            var visible = wp.Y + h > 0 && wp.Y < viewport;
            cell.VideoHost.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }
    }

    private void DetachCell(Cell cell)
    {
        if (cell.Attached == nint.Zero) return;
        var handle = cell.Attached;
        // Cleared before the callback, so a re-entrant call finds nothing to detach.
        cell.Attached = nint.Zero;
        DetachVideo?.Invoke(cell.Id, cell.IsLocal, handle);
    }

    /// <summary>撤销全部单元格的视频并清空网格。</summary>
    private void ClearAll()
    {
        // The host's children are cleared afterwards too, which also drops the placeholder; hence
        // _hasEmpty is reset.
        foreach (var cell in _cells.Values) { DetachCell(cell); RemoveFromParent(cell.Root); }
        _cells.Clear();
        _host.Children.Clear();
        _host.RowDefinitions.Clear();
        _host.ColumnDefinitions.Clear();
        _signature = "";
        _hasEmpty = false;
    }

    private void ShowEmpty()
    {
        if (_hasEmpty) return;
        _hasEmpty = true;
        _host.MinHeight = 0;
        // The empty area fills the viewport with no bottom margin reserved for the pager.
        if (_host.Parent is FrameworkElement area) { area.MinHeight = Math.Max(0, _scroll.ViewportHeight); area.Margin = new Thickness(0); }
        _host.Children.Clear();
        _host.RowDefinitions.Clear();
        _host.ColumnDefinitions.Clear();
        _host.Children.Add(_empty);
    }

    private void HideEmpty()
    {
        if (!_hasEmpty) return;
        _hasEmpty = false;
        _host.Children.Remove(_empty);
    }

    private static void RemoveFromParent(UIElement element)
    {
        if (element is FrameworkElement fe && fe.Parent is Panel p) p.Children.Remove(element);
    }

    private void ScheduleLayout(bool force)
    {
        if (_pending) return;
        _pending = true;
        // Loaded priority runs after the pending layout pass, by which time the viewport usually
        // has a size; if it still has none, Apply schedules again.
        _host.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _pending = false;
            Apply(Items, force);
        });
    }

    private static string FirstChar(string name)
    {
        // Null or blank names give "?"; "  alice" gives "A". Substring takes the first UTF-16 code
        // unit.
        var trimmed = (name ?? "").Trim();
        return trimmed.Length == 0 ? "?" : trimmed.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>由身份派生头像圆底色（31 倍乘法散列取调色板下标）。</summary>
    private static System.Windows.Media.Brush AvatarBrush(string identity)
    {
        uint hash = 0;
        // Multiply-by-31 hash that wraps around in unchecked arithmetic; e.g. "ab" gives 97 × 31 +
        // 98 = 3105, and 3105 % 8 = 1 selects the second colour.
        foreach (var ch in identity ?? "") unchecked { hash = hash * 31u + ch; }
        return new SolidColorBrush(AvatarPalette[(int)(hash % (uint)AvatarPalette.Length)]);
    }

    private static SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static System.Windows.Media.Brush CreateOverlayGradient()
    {
        var stops = new GradientStopCollection
        {
            new GradientStop(System.Windows.Media.Color.FromArgb(0, 6, 18, 30), 0),
            new GradientStop(System.Windows.Media.Color.FromArgb(184, 6, 18, 30), 1),
        };
        // Vertical gradient from fully transparent at the top to alpha 184 at the bottom, frozen
        // so every name strip shares it.
        var brush = new LinearGradientBrush(stops, new Point(0.5, 0), new Point(0.5, 1));
        brush.Freeze();
        return brush;
    }
}
