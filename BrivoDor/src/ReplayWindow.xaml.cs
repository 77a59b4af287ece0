/*
 * Runs the replay player window. ShowLoading, ShowError and ShowPayload switch between a
 * full-window state overlay and the player, and ShowPayload builds a ReplayPlayerEngine that holds
 * the playback state for one payload. A 250 ms DispatcherTimer calls the engine's Tick and then
 * RefreshUi, which reads position, rate, audio source, per-tile state, the jump button and the
 * timeline rails back out of the engine. Buttons, menus, the slider, rail clicks and transcript
 * rows call into the engine and then refresh. The side panel shows minutes parsed from Markdown, a
 * click-to-seek transcript and info rows, and minutes can be re-fetched every 30 s through a
 * caller-supplied delegate until the server says to stop. Size changes recompute the layout as a
 * wide two-column, a narrow stacked or a full-window focus arrangement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NordeLix;

namespace BrivoDor;

public partial class ReplayWindow : Window
{
    /// <summary>
    /// Raised by the Retry button after the overlay is reset to its loading text. The window does
    /// no fetching itself, so whatever listens has to load again and call ShowPayload or ShowError.
    /// </summary>
    public event Action? RetryRequested;

    /// <summary>
    /// Colour for the header status dot. Green means the engine has a shared time base; GrayDot
    /// means each tile plays on its own clock.
    /// </summary>
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(18, 183, 106));
    private static readonly Brush GrayDot = new SolidColorBrush(Color.FromRgb(180, 190, 205));
    private static readonly Brush TextColor = new SolidColorBrush(Color.FromRgb(31, 35, 41));
    private static readonly Brush MutedColor = new SolidColorBrush(Color.FromRgb(102, 112, 133));
    private static readonly Brush PrimaryColor = new SolidColorBrush(Color.FromRgb(0, 145, 219));
    private static readonly Brush LineColor = new SolidColorBrush(Color.FromRgb(230, 233, 239));
    private static readonly Brush TranscriptTextColor = new SolidColorBrush(Color.FromRgb(77, 89, 107));
    private static readonly Brush CodeBackground = new SolidColorBrush(Color.FromRgb(243, 246, 251));
    private static readonly Brush RailBackground = new SolidColorBrush(Color.FromRgb(243, 246, 251));
    private static readonly Brush RailBorder = new SolidColorBrush(Color.FromRgb(237, 241, 247));
    private static readonly Brush RailLabel = new SolidColorBrush(Color.FromRgb(91, 102, 120));
    /// <summary>
    /// The band brushes carry alpha so the faint presence band shows beneath the media and audio
    /// bands drawn on top of it. They match the XAML legend swatches; for example, ARGB
    /// 26,0,145,219 is the legend's #1A0091DB.
    /// </summary>
    private static readonly Brush BandPresence = new SolidColorBrush(Color.FromArgb(26, 0, 145, 219));
    private static readonly Brush BandMedia = new SolidColorBrush(Color.FromArgb(209, 18, 183, 106));
    private static readonly Brush BandAudio = new SolidColorBrush(Color.FromArgb(115, 18, 183, 106));
    private static readonly Brush BandScreen = new SolidColorBrush(Color.FromArgb(217, 247, 144, 9));
    private static readonly Brush BandEstimated = new SolidColorBrush(Color.FromArgb(204, 148, 163, 184));
    private static readonly Brush Playhead = new SolidColorBrush(Color.FromRgb(229, 72, 77));

    private FrameworkElement? _pipCoordinateHost;
    /// <summary>
    /// Content narrower than 860 device-independent pixels stacks the stage above the side panel
    /// instead of placing them side by side. Focus mode ignores this breakpoint.
    /// </summary>
    private const double NarrowBreakpoint = 860;
    /// <summary>
    /// Main playback clock. While it runs, each tick advances the engine and refreshes the clock
    /// text, slider, tiles and rails four times a second.
    /// </summary>
    private readonly DispatcherTimer _timer =
        new() { Interval = TimeSpan.FromMilliseconds(ReplayConst.TickMs) };
    /// <summary>
    /// Maps the role keys "host", "participant" and "screen" to their tile controls. The engine
    /// reaches tiles through HostLookup, which is built on this map, and RefreshUi walks these keys
    /// to refresh each tile.
    /// </summary>
    private readonly Dictionary<string, ReplayTileControl> _tileControls = new();
    private ReplayPlayerEngine? _engine;
    /// <summary>
    /// True between mouse-down and mouse-up on the slider. While it is set, RefreshUi leaves the
    /// slider value alone so the timer does not pull the thumb away from the drag, and value
    /// changes turn into seeks.
    /// </summary>
    private bool _userSeeking;

    // ── 专注模式（全窗口：无标题栏/侧栏，仅舞台 + 播放条）─────────────────
    private bool _focusMode;
    /// <summary>
    /// Re-entrancy guard. UpdateResponsiveLayout changes sizes that raise SizeChanged, which leads
    /// back into Relayout and UpdateResponsiveLayout. The flag makes that nested call return at
    /// once.
    /// </summary>
    private bool _inLayoutUpdate;

    /// <summary>
    /// Position and visibility for the two floating tiles, host and participant. ShowPayload resets
    /// them for each new payload.
    /// </summary>
    private readonly Dictionary<string, ReplayPipState> _pipStates = new();
    /// <summary>
    /// Last variant signature per role. RefreshTile calls SetVariants only when the segment, active
    /// variant or playable list changes, not on each 250 ms tick. Clearing an entry to "" forces
    /// the next refresh to redraw.
    /// </summary>
    private readonly Dictionary<string, string> _variantSig = new();
    private string? _dragRole;
    private Point _dragStart;
    private PipPoint _dragOrigin;
    /// <summary>
    /// Window state captured when entering focus mode, so it can be restored on leaving.
    /// </summary>
    private WindowState _prevWindowState;
    /// <summary>
    /// One canvas per rail, keyed by tile role. BuildRails fills it, RefreshRails redraws into it,
    /// and OnRailClick uses the canvas width to turn a click's X into a time.
    /// </summary>
    private readonly Dictionary<string, Canvas> _railCanvases = new();

    // 「纪要」面板的轮询:窗口活着就按 30s 拉一次 minutes-status,状态一变就重绘,
    // 服务端说不用再拉后停止轮询。
    private DispatcherTimer? _minutesTimer;
    /// <summary>
    /// A new source is created for each poll. StopMinutesPolling cancels it so a fetch still in
    /// flight is asked to abort.
    /// </summary>
    private CancellationTokenSource? _minutesCts;
    /// <summary>
    /// Prevents overlapping polls. If one fetch outlasts the 30 s interval, the next tick returns
    /// without starting a second one.
    /// </summary>
    private bool _minutesBusy;
    /// <summary>
    /// Fetch delegate supplied by the caller. Null means polling is off, and PollMinutesOnceAsync
    /// checks this first.
    /// </summary>
    private Func<CancellationToken, Task<ReplayMinutesRefresh>>? _minutesFetch;

    /// <summary>
    /// Placement of one floating tile. ShowPayload clears Custom and sets Visible back to true for
    /// each new payload.
    /// </summary>
    private sealed class ReplayPipState
    {
        public bool Custom;
        public double Left;
        public double Top;
        public bool Visible = true;
    }

    public ReplayWindow()
    {
        InitializeComponent();
        AppIcon.Apply(this);
        _pipCoordinateHost = PipLayer;
        LayoutPips();

        // RefreshTile, RefreshRails and OnVariantPicked find engine tiles by comparing
        // Runtime.Role against these keys. A role missing from this map never gets a control
        // refreshed.
        _tileControls["host"] = TileHost;
        _tileControls["participant"] = TileParticipant;
        _tileControls["screen"] = TileScreen;
        // The screen tile fills the stage behind the PiP canvas, so it gets stage mode rather than
        // compact mode.
        TileScreen.SetStageMode(true);

        // Host and participant are the floating tiles. Each handler captures its own role from the
        // loop, so the same lambdas route variant picks and local play toggles to the right engine
        // tile.
        foreach (var role in new[] { "host", "participant" })
        {
            _pipStates[role] = new ReplayPipState();
            var tile = _tileControls[role];
            tile.Role = role;
            tile.SetCompact(true);
            tile.VariantPicked += label => OnVariantPicked(role, label);
            tile.LocalPlayToggled += () => _engine?.ToggleTile(role);
        }
        _tileControls["screen"].Role = "screen";
        _tileControls["screen"].VariantPicked += label => OnVariantPicked("screen", label);
        _tileControls["screen"].LocalPlayToggled += () => _engine?.ToggleTile("screen");

        // Minutes is the tab shown when the window opens.
        SetActiveTab("minutes");

        // Does nothing until ShowPayload has created an engine. After ShowLoading or ShowError
        // dispose the engine, a stray tick just returns.
        _timer.Tick += (_, _) =>
        {
            if (_engine == null) return;
            _engine.Tick();
            RefreshUi();
        };

        // Both the window and the body scroll viewer trigger Relayout, because the breakpoint is
        // read from BodyScroll's viewport width, and that viewport can resize without the window
        // resizing.
        SizeChanged += (_, _) => Relayout();
        BodyScroll.SizeChanged += (_, _) => Relayout();
        // A stage resize only moves the floating tiles; the columns and rails do not depend on the
        // stage size.
        StageHost.SizeChanged += (_, _) =>
        {
            RefreshPipVisibility();
            LayoutPips();
        };

        // Tears down both timers, minutes polling and the engine, so no tick, pending fetch or
        // delayed label reset touches a closed window.
        Closed += (_, _) =>
        {
            _timer.Stop();
            StopMinutesPolling();
            _copyLinkTimer?.Stop();
            _copyLinkTimer = null;
            _engine?.Dispose();
            _engine = null;
        };
    }

    /// <summary>
    /// Puts the window back to its loading overlay, including on retry. The previous engine is
    /// disposed and polling stopped before anything is shown. The header is cleared, and the
    /// copy-link state is hidden and reset.
    /// </summary>
    public void ShowLoading()
    {
        _timer.Stop();                                // 重试时停掉上一次的播放——否则旧纸带一边播一边把新数据盖回去
        StopMinutesPolling();
        _engine?.Dispose();
        _engine = null;
        StateOverlay.Visibility = Visibility.Visible;
        StateTitle.Text = "正在取回放…";
        StateDetail.Text = "";
        RetryButton.Visibility = Visibility.Collapsed;
        TitleText.Text = "课程回放";
        SubtitleText.Text = "";
        MetaStatusText.Text = "";
        _shareGeneration++;
        ResetCopyLink();
    }

    /// <summary>
    /// Disposes the engine and shows the message with Retry visible. Minutes polling is not stopped
    /// here; the next poll tick finds _engine null and stops itself. The header text and share
    /// generation stay as they were.
    /// </summary>
    public void ShowError(string message)
    {
        _timer.Stop();
        _engine?.Dispose();
        _engine = null;
        StateOverlay.Visibility = Visibility.Visible;
        StateTitle.Text = "回放打不开";
        StateDetail.Text = message;
        RetryButton.Visibility = Visibility.Visible;
        ResetCopyLink();
    }

    // 新一次加载前清掉「复制回放地址」的旧状态——否则上一课的分享链接还按着
    // ShareText 可点，误复制的就是别人的地址。链接藏起来等数据到了再显示。
    private int _shareGeneration;
    /// <summary>
    /// Restores the copy button's label 1.8 s after a copy. Each copy replaces it, so only the
    /// newest timer may reset the label.
    /// </summary>
    private DispatcherTimer? _copyLinkTimer;
    /// <summary>
    /// Text that the copy button puts on the clipboard. Empty means there is nothing to share, and
    /// the button stays hidden.
    /// </summary>
    private string _shareText = "";

    /// <summary>
    /// Shared by ShowLoading, ShowError and ShowPayload. ShowPayload then sets fresh share text and
    /// shows the button only if that text is non-empty.
    /// </summary>
    private void ResetCopyLink()
    {
        _shareText = "";
        _copyLinkTimer?.Stop();
        _copyLinkTimer = null;
        CopyLinkButton.Content = CopyLinkLabel;
        CopyLinkButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces any engine with one for this payload, then fills the header and side panel, builds
    /// the rails and lays out. It sets the engine's default audio source and starts the 250 ms
    /// timer. One immediate Tick and RefreshUi draw the first frame without waiting for the timer.
    /// It must run on the UI thread, because it touches controls directly.
    /// </summary>
    public void ShowPayload(ReplayPayload payload, string subtitle, string? preferredAudioTileRole, bool autoplay = true)
    {
        StateOverlay.Visibility = Visibility.Collapsed;
        RetryButton.Visibility = Visibility.Collapsed;
        _engine?.Dispose();
        // Lets the engine reach a tile control by role; an unknown role gets null.
        _engine = new ReplayPlayerEngine(payload, preferredAudioTileRole)
        {
            HostLookup = role =>
                _tileControls.TryGetValue(role, out var c) ? c : null,
        };
        // Title falls back from the SKU name to the room name to the fixed default. For example,
        // an empty SkuName with RoomName "Room 3" shows "Room 3", and the window title becomes
        // "Room 3 · 回放".
        var displayTitle = payload.SkuName.Length > 0 ? payload.SkuName
            : payload.RoomName.Length > 0 ? payload.RoomName : "课程回放";
        TitleText.Text = displayTitle;
        Title = displayTitle + " · 回放";
        SubtitleText.Text = subtitle;
        _shareGeneration++;                           // 作废上一份载荷可能还在飞的复制请求
        ResetCopyLink();                              // 隐藏且清掉陈旧状态——免得用户在等待期间复制了上一课的链接
        // PreferServer chooses between the server's share text and text built from the title and
        // replay URL. An empty result keeps the button collapsed.
        _shareText = ReplayShareText.PreferServer(payload.ShareText, displayTitle, payload.ReplayUrl);
        CopyLinkButton.Visibility = _shareText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Independent means the engine has no shared time base. The control bar, rails and legend
        // are then hidden, and a notice explains that each tile plays on its own.
        var synced = !_engine.Independent;
        MetaDot.Fill = synced ? Green : GrayDot;
        MetaStatusText.Text = synced ? "可回放 · 统一时间轴" : "没有可用的时间基准";

        ControlBar.Visibility = synced ? Visibility.Visible : Visibility.Collapsed;
        TimelineKicker.Text = synced ? "按时间分段 · 点击轨道跳到对应画面" : "没有可用的时间基准 · 各路画面各自播放";
        TimelineNoticeText.Text = "这节课没有可用的时间基准(没有进房记录也没有投屏帧清单),各路画面各自独立播放、不共用一根时间轴。";
        TimelineNotice.Visibility = synced ? Visibility.Collapsed : Visibility.Visible;
        RailsRows.Visibility = synced ? Visibility.Visible : Visibility.Collapsed;
        TimelineLegend.Visibility = synced ? Visibility.Visible : Visibility.Collapsed;

        // RenderInfo reads _engine.TotalMs, so the side panel is rendered only after the new
        // engine has been assigned above.
        RenderSidePanel(payload);
        BuildRails();
        // A new payload forgets dragged tile positions and hidden tiles from the previous one.
        foreach (var state in _pipStates.Values) { state.Custom = false; state.Visible = true; }

        UpdateResponsiveLayout();
        RefreshStageEmptyState();
        RefreshPipVisibility();
        LayoutPips();

        // The audio source goes back to the engine's default role for each payload. The sound and
        // rate buttons are then synced to the engine.
        _engine.SetAudioSource(_engine.DefaultAudioRole());
        RefreshSoundUi();
        RefreshRateUi();
        // The timer starts even when autoplay is false, so a paused view keeps refreshing.
        // ShowPayloadForPreview stops it right afterwards.
        _timer.Start();
        if (autoplay) _engine.Play();   // 预览时保持暂停
        _engine.Tick();
        RefreshUi();

        // 首次布局完成后完整刷新一次（之后 Relayout 负责窗口尺寸变化）
        Dispatcher.BeginInvoke(() =>
        {
            UpdateResponsiveLayout();
            RefreshPipVisibility();
            LayoutPips();
            RefreshRails();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Shows a payload frozen at one position. Autoplay is off, the share button stays hidden and
    /// the 250 ms timer is stopped, so nothing advances. PreviewAt places the engine at positionMs
    /// before a final refresh.
    /// </summary>
    public void ShowPayloadForPreview(ReplayPayload payload, string subtitle, string? preferredAudioTileRole, long positionMs)
    {
        ShowPayload(payload, subtitle, preferredAudioTileRole, autoplay: false);
        CopyLinkButton.Visibility = Visibility.Collapsed;  // 预览时不显示分享链接
        _timer.Stop();
        _engine?.PreviewAt(positionMs);
        RefreshUi();
    }

    /// <summary>
    /// Does the same as Relayout plus a RefreshUi, and is callable from outside the window.
    /// </summary>
    public void RefreshAfterLayout()
    {
        UpdateResponsiveLayout();
        RefreshUi();
        RefreshPipVisibility();
        LayoutPips();
        RefreshRails();
    }

    // ==========================================================
    // UI 刷新
    // ==========================================================

    private void RefreshUi()
    {
        var engine = _engine;
        if (engine == null) return;

        PlayButton.Content = ReplayGlyphs.PlayPause(engine.Playing);
        // The slider maximum is at least 1, so a recording with TotalMs 0 still gives a valid
        // range. The value is clamped into 0..total; for example, position 5 200 with total 5 000
        // puts the thumb at 5 000, while the clock text still shows the raw position.
        var total = Math.Max(1, engine.TotalMs);
        ProgressSlider.Maximum = total;
        if (!_userSeeking) ProgressSlider.Value = Math.Clamp(engine.PositionMs, 0, total);
        ClockText.Text = $"{ReplayTimelineLogic.FmtClock(engine.PositionMs)} / {ReplayTimelineLogic.FmtClock(engine.TotalMs)}";

        RefreshRateUi();
        RefreshSoundUi();

        var pipChanged = false;
        foreach (var role in _tileControls.Keys) RefreshTile(role);
        pipChanged |= RefreshPipVisibility();
        if (pipChanged) LayoutPips();
        RefreshJumpButton();
        // Rails are redrawn on each refresh so the playhead moves. This clears and rebuilds every
        // band on each canvas.
        RefreshRails();
    }

    /// <summary>
    /// Copies one engine tile's state onto its control. A role with no engine tile is collapsed and
    /// gets no further updates.
    /// </summary>
    private void RefreshTile(string role)
    {
        var engine = _engine;
        if (engine == null || !_tileControls.TryGetValue(role, out var control)) return;
        var state = engine.Tiles.Find(t => t.Runtime.Role == role);
        if (state == null) { control.Visibility = Visibility.Collapsed; return; }
        if (!_pipStates.ContainsKey(role)) control.Visibility = Visibility.Visible;

        control.SetBadge(state.Runtime.Label, state.StatusText, state.OffsetNote);
        // The engine's placeholder wins. Otherwise the placeholder is empty when something is
        // playable, or the role's no-content text when nothing is. The second argument gives an
        // error look when there is an error note or the status reads "放不出来".
        control.SetPlaceholder(
            state.Placeholder.Length > 0 ? state.Placeholder
            : state.HasPlayable ? "" : NoContentText(role),
            state.ErrorNote.Length > 0 || state.StatusText == "放不出来");
        control.SetShortNote(state.ShortNote);
        control.SetAudioOnly(state.AudioOnly);
        // The per-tile clock and play state are shown only when there is no shared time base and
        // this tile has something to play.
        control.SetIndependent(engine.Independent && state.HasPlayable, state.Playing,
            ReplayTimelineLogic.FmtClock(state.LocalPositionMs));

        // With no active segment (index -1 or past the end), the variant pills are emptied. The
        // signature is reset to "" so the next active segment redraws.
        if (state.Runtime.ActiveIndex < 0 || state.Runtime.ActiveIndex >= state.Runtime.Segments.Count)
        {
            _variantSig[role] = "";
            control.SetVariants(new List<ReplayVariant>(), "");
            return;
        }
        var seg = state.Runtime.Segments[state.Runtime.ActiveIndex];
        var playable = seg.Seg.Variants.FindAll(v => v.Playable);
        var active = state.VariantKind;
        // Signature example: segment key "k1", active kind "a", and playable kinds "a" and "b"
        // give "k1|a|2|a,b". A different segment, selection or playable list yields a different
        // string and triggers SetVariants.
        var sig = seg.Key + "|" + active + "|" + playable.Count + "|" + string.Join(",", playable.ConvertAll(v => v.Kind));
        if (_variantSig.TryGetValue(role, out var prev) && prev == sig) return;
        _variantSig[role] = sig;
        control.SetVariants(playable, active);
    }

    /// <summary>
    /// Screen, host and participant each get their own message; any other role gets the generic
    /// line.
    /// </summary>
    private static string NoContentText(string role) => role switch
    {
        "screen" => "这节课没有投屏画面\n主持人没有共享屏幕;主持人/参会者摄像头在右下角浮窗。",
        "host" => "这节课没有主持人的画面",
        "participant" => "这节课没有参会者的画面",
        _ => "这一路没有录课内容",
    };

    /// <summary>
    /// No tiles at all shows the no-recording message. Tiles without a screen tile show the
    /// camera-only message, and a present screen tile hides the panel. It is called only from
    /// ShowPayload, so it reflects the tile list at load time.
    /// </summary>
    private void RefreshStageEmptyState()
    {
        var engine = _engine;
        if (engine == null) return;
        var screenState = engine.Tiles.Find(t => t.Runtime.Role == "screen");
        if (engine.Tiles.Count == 0)
        {
            StageEmptyTitle.Text = "这节课还没有可回放的录制";
            StageEmptyHint.Text = "录制文件还没生成或已清理。";
            StageEmptyPanel.Visibility = Visibility.Visible;
        }
        else if (screenState == null)
        {
            StageEmptyTitle.Text = "这节课没有投屏画面";
            StageEmptyHint.Text = "主持人没有共享屏幕;主持人/参会者摄像头在右下角浮窗。";
            StageEmptyPanel.Visibility = Visibility.Visible;
        }
        else
        {
            StageEmptyPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The button shows the engine rate, or 1 without an engine. Menu items are checked by parsing
    /// their Tag with the invariant culture and comparing within 0.01, so a rate of 1.25 checks the
    /// "1.25" item despite float rounding.
    /// </summary>
    private void RefreshRateUi()
    {
        var rate = _engine?.Rate ?? 1f;
        RateButton.Content = RateLabel(rate);
        var menu = RateButton.ContextMenu;
        if (menu == null) return;
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            var tag = item.Tag as string;
            item.IsChecked = tag != null &&
                float.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) &&
                Math.Abs(v - rate) < 0.01f;
        }
    }

    /// <summary>
    /// "0.0#" keeps one decimal and adds a second only when needed: 1 gives "1.0×", 1.25 gives
    /// "1.25×" and 0.5 gives "0.5×".
    /// </summary>
    private static string RateLabel(float r)
        => r.ToString("0.0#", CultureInfo.InvariantCulture) + "×";

    /// <summary>
    /// A null AudioRole means muted. It shows the muted glyph and checks the item tagged "mute";
    /// otherwise the item whose Tag equals the role is checked.
    /// </summary>
    private void RefreshSoundUi()
    {
        var role = _engine?.AudioRole;
        SoundButton.Content = ReplayGlyphs.StageIcon(role != null ? "sound" : "volume-off");
        var menu = SoundButton.ContextMenu;
        if (menu == null) return;
        var current = role ?? "mute";
        foreach (var item in menu.Items.OfType<MenuItem>())
            item.IsChecked = item.Tag is string tag && tag == current;
    }

    // ==========================================================
    // 右侧面板：会议纪要 / 时间轴 / 逐字稿 / 信息
    // ==========================================================

    private void OnTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement f && f.Tag is string tab) SetActiveTab(tab);
    }

    /// <summary>
    /// Highlights the tab whose Tag matches and shows only its pane; an unknown tag leaves all four
    /// panes collapsed. Rail canvases have zero width while their pane is collapsed, and
    /// RefreshRails skips them, so showing the timeline defers a redraw to Loaded priority, after
    /// the canvases are measured.
    /// </summary>
    private void SetActiveTab(string tab)
    {
        foreach (var tb in new[] { TabMinutes, TabTimeline, TabTranscript, TabInfo })
        {
            var active = tb.Tag as string == tab;
            tb.Foreground = active ? PrimaryColor : MutedColor;
            tb.BorderBrush = active ? PrimaryColor : Brushes.Transparent;
        }
        MinutesPane.Visibility = tab == "minutes" ? Visibility.Visible : Visibility.Collapsed;
        TimelinePane.Visibility = tab == "timeline" ? Visibility.Visible : Visibility.Collapsed;
        TranscriptPane.Visibility = tab == "transcript" ? Visibility.Visible : Visibility.Collapsed;
        InfoPane.Visibility = tab == "info" ? Visibility.Visible : Visibility.Collapsed;
        if (tab == "timeline")
            Dispatcher.BeginInvoke(RefreshRails, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RenderSidePanel(ReplayPayload payload)
    {
        RenderMinutes(payload);
        RenderTranscript(payload);
        RenderInfo(payload);
    }

    // ---- 会议纪要的 30 秒轮询 -------------------------------------------------

    /// 窗口开着就每 30 秒拉一次 minutes-status;服务端说 ShouldPoll=false 就停。
    public void StartMinutesPolling(Func<CancellationToken, Task<ReplayMinutesRefresh>> fetch)
    {
        StopMinutesPolling();
        _minutesFetch = fetch;
        _minutesTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(ReplaySideText.MinutesPollSeconds),
        };
        _minutesTimer.Tick += async (_, _) => await PollMinutesOnceAsync();
        _minutesTimer.Start();
    }

    /// <summary>
    /// Safe to call repeatedly. Cancelling the token asks a fetch in flight to abort, and the null
    /// delegate makes any late tick return.
    /// </summary>
    public void StopMinutesPolling()
    {
        _minutesTimer?.Stop();
        _minutesTimer = null;
        _minutesFetch = null;
        _minutesCts?.Cancel();
        _minutesCts = null;
    }

    /// <summary>
    /// Runs one fetch and renders its result. A null result leaves the minutes untouched and
    /// polling on. A failed fetch is only logged, and finally clears the busy flag, so the next
    /// tick tries again. A fetch that honours cancellation and is stopped mid-await ends up in the
    /// catch.
    /// </summary>
    private async Task PollMinutesOnceAsync()
    {
        if (_minutesBusy || _minutesFetch == null) return;
        if (_engine == null)                          // 播放器没了（关窗/重试）就停掉，轮询别泄漏
        {
            StopMinutesPolling();
            return;
        }
        _minutesBusy = true;
        _minutesCts = new CancellationTokenSource();
        try
        {
            var result = await _minutesFetch(_minutesCts.Token);
            if (result == null) return;
            // The freshly fetched minutes replace the current ones. ShouldPoll false ends polling
            // after this last render.
            RenderMinutes(result.Minutes, result.MinutesStatus);
            if (!result.ShouldPoll) StopMinutesPolling();
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"replay minutes poll failed: {ex.Message}");
        }
        finally
        {
            _minutesBusy = false;
        }
    }

    private void RenderMinutes(ReplayPayload payload)
        => RenderMinutes(payload.Minutes, payload.MinutesStatus);

    /// <summary>
    /// MinutesView decides the kicker and whether minutes are ready. Ready minutes render ContentMd
    /// as Markdown (empty when minutes is null); otherwise a centred status message is shown. The
    /// body is cleared first, so each poll replaces the content instead of appending to it.
    /// </summary>
    private void RenderMinutes(ReplayMinutes? minutes, string status)
    {
        var view = ReplaySideText.MinutesView(minutes, status);
        MinutesKicker.Text = view.Kicker;
        MinutesBody.Children.Clear();
        if (view.IsReady)
            AppendMarkdown(MinutesBody, minutes?.ContentMd ?? "");
        else
            MinutesBody.Children.Add(new TextBlock
            {
                Text = view.Message,
                Foreground = MutedColor,
                FontSize = 15.5,
                LineHeight = 25,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(4, 22, 4, 0),
            });
    }

    /// 逐块原生渲染(标题层级 / 列表 / 表格 / 行内粗体代码)。
    private void AppendMarkdown(StackPanel host, string md)
    {
        // Block kinds that the switch does not list are skipped without output.
        foreach (var block in ReplayMarkdown.Parse(md))
        {
            switch (block.Kind)
            {
                case MdBlockKind.Heading:
                    host.Children.Add(BuildHeading(block));
                    break;
                case MdBlockKind.Paragraph:
                    host.Children.Add(BuildParagraph(block.Text));
                    break;
                case MdBlockKind.List:
                    host.Children.Add(BuildList(block));
                    break;
                case MdBlockKind.Table:
                    host.Children.Add(BuildTable(block));
                    break;
            }
        }
    }

    /// <summary>
    /// Level 1 gets 22 px text with a 28 px line height and a small top gap. Level 2 gets 19 px,
    /// and level 3 and deeper get 17 px. Levels 2 and up get a 14 px top margin to separate them
    /// from the content above.
    /// </summary>
    private static TextBlock BuildHeading(MdBlock block)
    {
        var tb = new TextBlock
        {
            Foreground = TextColor,
            FontWeight = FontWeights.Bold,
            FontSize = block.Level switch { 1 => 22, 2 => 19, _ => 17 },
            LineHeight = block.Level == 1 ? 28 : 24,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, block.Level == 1 ? 4 : 14, 0, 8),
        };
        AddInlines(tb, block.Text);
        return tb;
    }

    private static TextBlock BuildParagraph(string text)
    {
        var tb = new TextBlock
        {
            Foreground = TextColor,
            FontSize = 15.5,
            LineHeight = 25,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        AddInlines(tb, text);
        return tb;
    }

    /// <summary>
    /// Each item is a two-column row: a 21 px marker column and a text column that takes the rest.
    /// Ordered lists are numbered by position in Items starting at 1; others get a bullet.
    /// </summary>
    private static StackPanel BuildList(MdBlock block)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 2, 0, 12) };
        for (var i = 0; i < block.Items.Count; i++)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(21) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var marker = new TextBlock
            {
                Text = block.Ordered ? $"{i + 1}." : "•",
                Foreground = TextColor,
                FontSize = 15,
                LineHeight = 25,
            };
            var text = new TextBlock
            {
                Foreground = TextColor,
                FontSize = 15.5,
                LineHeight = 25,
                TextWrapping = TextWrapping.Wrap,
            };
            AddInlines(text, block.Items[i]);
            Grid.SetColumn(text, 1);
            row.Children.Add(marker);
            row.Children.Add(text);
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>
    /// The column count is the longest row, and shorter rows are padded with empty cells. For
    /// example, rows of 3, 2 and 3 cells give three equal star columns, and the second row gets an
    /// empty third cell. The first row is styled as a header, bold on a tinted background. Cells
    /// take their text as-is, without AddInlines.
    /// </summary>
    private static Grid BuildTable(MdBlock block)
    {
        var cols = block.Rows.Count == 0 ? 0 : block.Rows.Max(r => r.Count);
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 14), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        for (var c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var r = 0; r < block.Rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < cols; c++)
            {
                var cell = c < block.Rows[r].Count ? block.Rows[r][c] : "";
                var text = new TextBlock
                {
                    Text = cell,
                    Foreground = TextColor,
                    FontSize = 14.5,
                    LineHeight = 20,
                    TextWrapping = TextWrapping.Wrap,
                };
                if (r == 0) text.FontWeight = FontWeights.Bold;
                var border = new Border
                {
                    Background = r == 0 ? CodeBackground : Brushes.White,
                    BorderBrush = LineColor,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(6, 8, 6, 8),
                    Child = text,
                };
                Grid.SetRow(border, r);
                Grid.SetColumn(border, c);
                grid.Children.Add(border);
            }
        }
        return grid;
    }

    /// <summary>
    /// Each parsed inline becomes one Run, and bold and code can combine on the same run. Code runs
    /// switch to a monospace font with a CJK fallback, a slightly smaller size and a tinted
    /// background.
    /// </summary>
    private static void AddInlines(TextBlock target, string text)
    {
        foreach (var run in ReplayMarkdown.Inlines(text))
        {
            var span = new Run(run.Text);
            if (run.Bold) span.FontWeight = FontWeights.Bold;
            if (run.Code)
            {
                span.FontFamily = new FontFamily("Consolas, Microsoft YaHei UI");
                span.FontSize = 14.5;
                span.Background = CodeBackground;
            }
            target.Inlines.Add(span);
        }
    }

    /// <summary>
    /// A null transcript is treated as an empty list, which shows the centred no-transcript message
    /// instead of rows.
    /// </summary>
    private void RenderTranscript(ReplayPayload payload)
    {
        var lines = payload.Transcript?.Lines ?? new List<ReplayTranscriptLine>();
        TranscriptKicker.Text = ReplaySideText.TranscriptKickerFor(lines.Count);
        TranscriptBody.Children.Clear();
        if (lines.Count == 0)
        {
            TranscriptBody.Children.Add(new TextBlock
            {
                Text = "这节课没有可用的逐字稿。",
                Foreground = MutedColor,
                FontSize = 15,
                LineHeight = 23,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(4, 22, 4, 0),
            });
            return;
        }
        foreach (var line in lines) TranscriptBody.Children.Add(BuildTranscriptRow(line));
    }

    private FrameworkElement BuildTranscriptRow(ReplayTranscriptLine line)
    {
        // Negative offsets are clamped to 0; for example, OffsetMs -300 shows 00:00:00 and
        // clicking seeks to 0. A null offset shows AtText, or "--:--:--" when that is empty, and
        // the row is not clickable.
        var offset = line.OffsetMs is { } v ? Math.Max(0L, v) : (long?)null;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var time = new TextBlock
        {
            Text = offset is { } o ? ReplayTimelineLogic.FmtClock(o)
                : (line.AtText.Length > 0 ? line.AtText : "--:--:--"),
            Foreground = MutedColor,
            FontSize = 14,
            LineHeight = 20,
        };
        Grid.SetRow(time, 0);
        Grid.SetRowSpan(time, 2);
        Grid.SetColumn(time, 0);

        var name = new TextBlock
        {
            Text = line.Name.Length > 0 ? line.Name : "课堂成员",
            Foreground = PrimaryColor,
            FontSize = 14.5,
            FontWeight = FontWeights.Bold,
            LineHeight = 20,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(name, 0);
        Grid.SetColumn(name, 1);

        var text = new TextBlock
        {
            Text = line.Text,
            Foreground = TranscriptTextColor,
            FontSize = 15,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 0),
        };
        Grid.SetRow(text, 1);
        Grid.SetColumn(text, 1);

        grid.Children.Add(time);
        grid.Children.Add(name);
        grid.Children.Add(text);

        var row = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromRgb(240, 242, 246)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 10, 0, 10),
            Child = grid,
        };
        // Only rows with an offset get the hand cursor, the click-to-seek handler and the hover
        // tint.
        if (offset is { } seekTo)
        {
            row.Cursor = System.Windows.Input.Cursors.Hand;
            row.MouseLeftButtonUp += (_, _) => SeekAndPlay(seekTo);
            row.MouseEnter += (_, _) => row.Background = CodeBackground;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        }
        return row;
    }

    /// <summary>
    /// Used by transcript rows and the jump button. It seeks, then plays even if paused, then
    /// refreshes right away instead of waiting for the next tick.
    /// </summary>
    private void SeekAndPlay(long positionMs)
    {
        if (_engine == null) return;
        _engine.SeekToAndSync(positionMs);
        _engine.Play();
        RefreshUi();
    }

    /// <summary>
    /// InfoRows receives the engine's total duration, or 0 without an engine. Each row is a fixed
    /// 86 px key column beside a wrapping value.
    /// </summary>
    private void RenderInfo(ReplayPayload payload)
    {
        InfoBody.Children.Clear();
        var rows = ReplaySideText.InfoRows(payload, _engine?.TotalMs ?? 0);
        foreach (var row in rows)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var key = new TextBlock { Text = row.Key, Foreground = MutedColor, FontSize = 14.5, LineHeight = 21 };
            var value = new TextBlock { Text = row.Value, Foreground = TextColor, FontSize = 14.5, LineHeight = 21, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(value, 1);
            grid.Children.Add(key);
            grid.Children.Add(value);
            InfoBody.Children.Add(grid);
        }
    }

    // ==========================================================
    // 布局
    // ==========================================================

    private void Relayout()
    {
        UpdateResponsiveLayout();
        RefreshPipVisibility();
        LayoutPips();
        RefreshRails();
    }

    /// <summary>
    /// Chooses the focus, narrow or wide arrangement from the content width. The width comes from
    /// the viewport, then the grid, then the window width minus 48 for the 24 px side margins, with
    /// a floor of 320. Before the first layout pass, a Width of 1280 gives 1232, which is at least
    /// 860, so the wide arrangement is used.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        if (_engine == null || _inLayoutUpdate) return;
        _inLayoutUpdate = true;
        try
        {
        var contentWidth = BodyScroll.ViewportWidth > 0 ? BodyScroll.ViewportWidth : BodyGrid.ActualWidth;
        if (contentWidth <= 0)
            contentWidth = Math.Max(320, (ActualWidth > 0 ? ActualWidth : Width) - 48);

        var narrow = !_focusMode && contentWidth < NarrowBreakpoint;

        // Focus mode collapses the header and side panel, lets the stage card span the whole grid,
        // and sizes the stage to the viewport height with scrolling off. Without a viewport
        // height, it uses the window height minus 40, with a floor of 240.
        if (_focusMode)
        {
            HeaderPanel.Visibility = Visibility.Collapsed;
            SidePanel.Visibility = Visibility.Collapsed;
            PlayerRoot.Margin = new Thickness(0);
            BodyScroll.Margin = new Thickness(0);
            BodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            ColSide.Width = new GridLength(0);
            ColStage.Width = new GridLength(1, GridUnitType.Star);
            ColStage.MinWidth = 0;
            RowA.Height = new GridLength(1, GridUnitType.Star);
            RowB.Height = new GridLength(0);
            Grid.SetRow(StageCard, 0);
            Grid.SetColumn(StageCard, 0);
            Grid.SetColumnSpan(StageCard, 2);
            StageCard.Margin = new Thickness(0);
            StageCard.Padding = new Thickness(0);
            StageCard.BorderThickness = new Thickness(0);
            StageCard.CornerRadius = new CornerRadius(0);
            StageCard.Background = new SolidColorBrush(Color.FromRgb(10, 25, 39));
            var viewportH = BodyScroll.ViewportHeight > 0 ? BodyScroll.ViewportHeight : Math.Max(240, (ActualHeight > 0 ? ActualHeight : Height) - 40);
            BodyGrid.MinHeight = viewportH;
            StageHost.Width = double.NaN;
            StageHost.Height = viewportH;
            SidePanel.Height = double.NaN;
            SideBodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return;
        }

        // The same elements are reused for all three arrangements, so each property that focus
        // mode changed is set back here before the narrow or wide branch runs.
        HeaderPanel.Visibility = Visibility.Visible;
        SidePanel.Visibility = Visibility.Visible;
        PlayerRoot.Margin = new Thickness(24, 20, 24, 24);
        BodyScroll.Margin = new Thickness(0, 16, 0, 0);
        BodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        BodyGrid.MinHeight = 0;
        StageCard.Background = Brushes.White;
        StageCard.BorderBrush = LineColor;
        StageCard.BorderThickness = new Thickness(1);
        StageCard.CornerRadius = new CornerRadius(20);
        StageCard.Padding = new Thickness(14);
        StageHost.Width = double.NaN;
        SidePanel.Height = double.NaN;
        SidePanel.MaxHeight = double.PositiveInfinity;

        // Narrow: the stage card spans both columns in row 0 and the side panel moves beneath it
        // in row 1. The side panel's own scrolling is off, so BodyScroll scrolls both together.
        // The stage height is derived from the full content width.
        if (narrow)
        {
            ColSide.Width = new GridLength(1, GridUnitType.Star);
            ColSide.MinWidth = 0;
            ColStage.Width = new GridLength(0);
            ColStage.MinWidth = 0;
            RowA.Height = GridLength.Auto;
            RowB.Height = GridLength.Auto;
            Grid.SetRow(StageCard, 0);
            Grid.SetColumn(StageCard, 0);
            Grid.SetColumnSpan(StageCard, 2);
            StageCard.Margin = new Thickness(0);
            Grid.SetRow(SidePanel, 1);
            Grid.SetColumn(SidePanel, 0);
            Grid.SetColumnSpan(SidePanel, 2);
            SidePanel.Margin = new Thickness(0, 14, 0, 0);
            SideBodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            StageHost.Height = StageHeightFor(contentWidth);
        }
        else
        {
            ColSide.Width = new GridLength(5, GridUnitType.Star);
            ColSide.MinWidth = 320;
            ColStage.Width = new GridLength(7, GridUnitType.Star);
            ColStage.MinWidth = 0;
            RowA.Height = GridLength.Auto;
            RowB.Height = GridLength.Auto;
            Grid.SetRow(SidePanel, 0);
            Grid.SetColumn(SidePanel, 0);
            Grid.SetColumnSpan(SidePanel, 1);
            SidePanel.Margin = new Thickness(0);
            Grid.SetRow(StageCard, 0);
            Grid.SetColumn(StageCard, 1);
            Grid.SetColumnSpan(StageCard, 1);
            StageCard.Margin = new Thickness(18, 0, 0, 0);
            SideBodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            // Mirrors the 5*:7* columns. The side panel takes 5/12 of the width but at least 320,
            // and the stage gets the rest minus its 18 px margin. For a width of 1200, the side is
            // 500 and the stage 682, so the stage host height is (682-28)*9/16 = 367.875 and the
            // side panel 395.875.
            var sideW = Math.Max(320, contentWidth * 5.0 / 12.0);
            var stageW = Math.Max(0, contentWidth - 18 - sideW);
            StageHost.Height = StageHeightFor(stageW);
            SidePanel.Height = Math.Max(320, StageHost.Height + 28);
        }
        }
        finally { _inLayoutUpdate = false; }
    }

    /// <summary>
    /// Removes the card's 14 px padding on each side and applies 16:9, with a floor of 180 that
    /// matches the stage MinHeight. For example, a width of 300 gives 272*9/16 = 153, which is
    /// raised to 180.
    /// </summary>
    private static double StageHeightFor(double stageCardWidth)
    {
        var inner = Math.Max(0, stageCardWidth - 28);
        return Math.Max(180, inner * 9.0 / 16.0);
    }

    /// <summary>
    /// Height prefers the explicit Height set by the layout code, because ActualHeight only catches
    /// up on the next layout pass; width prefers ActualWidth.
    /// </summary>
    private (double Width, double Height) StageSize()
    {
        var w = StageHost.ActualWidth > 0 ? StageHost.ActualWidth : StageHost.Width;
        var h = !double.IsNaN(StageHost.Height) && StageHost.Height > 0 ? StageHost.Height : StageHost.ActualHeight;
        return (w, h);
    }

    private bool RefreshPipVisibility()
    {
        var engine = _engine;
        if (engine == null) return false;
        var changed = false;
        foreach (var (role, pip) in _pipStates)
        {
            var tile = _tileControls[role];
            var want = pip.Visible && engine.Tiles.Exists(t => t.Runtime.Role == role)
                ? Visibility.Visible : Visibility.Collapsed;
            if (tile.Visibility == want) continue;
            tile.Visibility = want;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Gives both floating tiles a fixed 240×180 size at left 20. Host sits at top 20 and
    /// participant at top 220, leaving a 20 px gap between them.
    /// </summary>
    private void LayoutPips()
    {
        foreach (var (tile, top) in new[] { (TileHost, 20.0), (TileParticipant, 220.0) })
        {
            tile.Width = 240;
            tile.Height = 180;
            Canvas.SetLeft(tile, 20);
            Canvas.SetTop(tile, top);
        }
    }

    private void ApplyPipPosition(string role)
    {
        var state = _pipStates[role];
        var tile = _tileControls[role];
        Canvas.SetLeft(tile, state.Left);
        Canvas.SetTop(tile, state.Top);
    }

    private void BeginPipDrag(string role, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_engine == null || !_pipStates.TryGetValue(role, out var state)) return;
        var tile = _tileControls[role];
        if (tile.Visibility != Visibility.Visible) return;
        _dragRole = role;
        _dragStart = e.GetPosition(_pipCoordinateHost);
        _dragOrigin = new PipPoint(double.IsNaN(state.Left) ? 0 : state.Left,
            double.IsNaN(state.Top) ? 0 : state.Top);
        state.Custom = true;
        tile.CaptureMouse();
        e.Handled = true;
    }

    private void OnPipMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_dragRole == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        var role = _dragRole;
        var tile = _tileControls[role];
        if (!tile.IsMouseCaptured) return;

        var p = e.GetPosition(_pipCoordinateHost);
        var (sw, sh) = StageSize();
        if (sw <= 0 || sh <= 0) return;

        var pw = tile.ActualWidth > 0 ? tile.ActualWidth : tile.Width;
        var ph = tile.ActualHeight > 0 ? tile.ActualHeight : tile.Height;
        var pos = ReplayPipLayout.Clamp(
            _dragOrigin.Left + (p.X - _dragStart.X),
            _dragOrigin.Top + (p.Y - _dragStart.Y),
            sw, sh, pw, ph);

        var state = _pipStates[role];
        state.Left = pos.Left;
        state.Top = pos.Top;
        ApplyPipPosition(role);
    }

    private void OnPipMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => EndPipDrag();

    private void EndPipDrag()
    {
        var role = _dragRole;
        if (role == null) return;
        _dragRole = null;
        var tile = _tileControls[role];
        if (tile.IsMouseCaptured) tile.ReleaseMouseCapture();
    }

    /// <summary>
    /// Builds one rail per tile that has segments. No rails are built when the engine is
    /// independent or the payload has no timeline. Only the structure is created here; bands are
    /// drawn later by RefreshRails.
    /// </summary>
    private void BuildRails()
    {
        RailsRows.Children.Clear();
        _railCanvases.Clear();
        var engine = _engine;
        if (engine == null || engine.Independent || engine.Payload.Timeline == null) return;

        foreach (var state in engine.Tiles)
        {
            if (state.Runtime.Segments.Count == 0) continue;

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var label = new TextBlock
            {
                Text = state.Runtime.Label,
                Foreground = RailLabel,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            var canvas = new Canvas
            {
                Height = 28,
                Background = Brushes.Transparent,
            };
            canvas.ClipToBounds = true;
            var rail = new Border
            {
                Background = RailBackground,
                BorderBrush = RailBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = canvas,
            };
            var railRole = state.Runtime.Role;
            // The click handler sits on the Border, so the whole rail is clickable. The role is
            // copied into a local so each handler keeps its own rail.
            rail.MouseLeftButtonDown += (_, args) => OnRailClick(railRole, args);

            // Any canvas resize redraws all rails, so the first real layout fills in bands that
            // were skipped while widths were zero.
            canvas.SizeChanged += (_, _) => RefreshRails();

            Grid.SetColumn(label, 0);
            Grid.SetColumn(rail, 1);
            grid.Children.Add(label);
            grid.Children.Add(rail);
            RailsRows.Children.Add(grid);
            _railCanvases[railRole] = canvas;
        }
    }

    /// <summary>
    /// Maps the click's X to a fraction of the canvas width, times the total duration. For example,
    /// a click at 150 on a 600 wide canvas with a total of 3 600 000 ms seeks to 900 000
    /// (00:15:00). Unlike transcript rows, it does not start playback.
    /// </summary>
    private void OnRailClick(string role, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_engine == null) return;
        if (!_railCanvases.TryGetValue(role, out var canvas) || canvas.ActualWidth <= 0) return;
        var x = e.GetPosition(canvas).X;
        var fraction = Math.Clamp(x / canvas.ActualWidth, 0, 1);
        _engine.SeekToAndSync((long)(fraction * _engine.TotalMs));
        RefreshUi();
    }

    /// <summary>
    /// For each rail: clear it, skip it if it has zero width, then draw the presence bands, the
    /// media and audio bands per segment, and finally the playhead.
    /// </summary>
    private void RefreshRails()
    {
        var engine = _engine;
        var timeline = engine?.Payload.Timeline;
        if (engine == null || timeline == null || engine.Independent) return;
        var geo = new RailsGeometry(engine.TotalMs);
        foreach (var (role, canvas) in _railCanvases)
        {
            canvas.Children.Clear();
            var w = canvas.ActualWidth;
            var h = canvas.ActualHeight > 0 ? canvas.ActualHeight : 28;
            if (w <= 0) continue;
            var state = engine.Tiles.Find(t => t.Runtime.Role == role);
            // Presence is matched by the participant of the tile's first segment, falling back to
            // the role name when the tile has no segments.
            var participant = state?.Runtime.Segments.Count > 0
                ? state.Runtime.Segments[0].Participant : role;

            foreach (var p in timeline.Presence.FindAll(p => p.Participant == participant))
            {
                var j = ReplayTimelineLogic.RelMs(p.JoinMs, engine.ZeroAtMs);
                var l = ReplayTimelineLogic.RelMs(p.LeaveMs, engine.ZeroAtMs);
                // A presence entry whose join or leave time cannot be made relative (RelMs gives
                // null) is not drawn. Drawn entries fill the full rail height beneath the other
                // bands.
                if (j is { } js && l is { } le)
                    AddBand(canvas, geo.Fraction(js) * w, geo.Fraction(le) * w, 0, h, BandPresence, radius: 0);
            }
            if (state != null)
            {
                foreach (var seg in state.Runtime.Segments)
                {
                    var main = ReplayTimelineLogic.MainVariant(seg);
                    var aud = ReplayTimelineLogic.CompanionAudio(seg, main);
                    // Screen segments are orange, estimated ones grey, and the rest green. The
                    // companion audio band is a lighter green drawn inside the media band: media
                    // spans 6–22 px and audio 11–21 px of the 28 px rail.
                    var brush = role == "screen" ? BandScreen : seg.Estimated ? BandEstimated : BandMedia;
                    DrawSpan(canvas, geo, seg, main, isAudio: false, brush, w, h);
                    DrawSpan(canvas, geo, seg, aud, isAudio: true, BandAudio, w, h);
                }
            }
            // Drawn last, so the playhead sits above every band.
            var playX = geo.Fraction(engine.PositionMs) * w;
            canvas.Children.Add(new Line
            {
                X1 = playX, X2 = playX, Y1 = 0, Y2 = h,
                Stroke = Playhead, StrokeThickness = 2,
            });
        }
    }

    /// <summary>
    /// geo.Span returns null when there is nothing to draw for this track. A minimum width of 1.2
    /// keeps very short spans visible.
    /// </summary>
    private static void DrawSpan(Canvas canvas, RailsGeometry geo, SegRuntime rt,
        ReplayVariant? track, bool isAudio, Brush brush, double w, double h)
    {
        var span = geo.Span(rt, track, isAudio);
        if (span == null) return;
        var l = geo.Fraction(span.Value.Start) * w;
        var r = geo.Fraction(span.Value.End) * w;
        AddBand(canvas, l, r, isAudio ? 11 : 6, isAudio ? 10 : 16, brush, minWidth: 1.2, radius: 5);
    }

    /// <summary>
    /// Width is at least minWidth, so even a span whose end is at or before its start leaves a thin
    /// mark at l.
    /// </summary>
    private static void AddBand(Canvas canvas, double l, double r, double top, double height,
        Brush brush, double minWidth = 1, double radius = 3)
    {
        var rect = new Rectangle
        {
            Width = Math.Max(minWidth, r - l),
            Height = height,
            Fill = brush,
            RadiusX = radius,
            RadiusY = radius,
        };
        Canvas.SetLeft(rect, l);
        Canvas.SetTop(rect, top);
        canvas.Children.Add(rect);
    }

    /// <summary>
    /// Shown only with a shared time base and a playable screen tile, when the lookup at one ms
    /// past the current position finds no screen segment but a later one with a known effective
    /// start. That start is stored in Tag and shown on the button.
    /// </summary>
    private void RefreshJumpButton()
    {
        var engine = _engine;
        if (engine == null || engine.Independent)
        {
            JumpScreenButton.Visibility = Visibility.Collapsed;
            return;
        }
        var screen = engine.Tiles.Find(t => t.Runtime.Role == "screen");
        if (screen == null || !screen.HasPlayable)
        {
            JumpScreenButton.Visibility = Visibility.Collapsed;
            return;
        }
        var look = ReplayTimelineLogic.PickSegment(screen.Runtime.Segments, engine.PositionMs + 1);
        long? target = null;
        if (look.Segment == null && look.Next != null)
        {
            var s = ReplayTimelineLogic.EffectiveStart(look.Next);
            if (s != null) target = s;
        }
        if (target == null)
        {
            JumpScreenButton.Visibility = Visibility.Collapsed;
            return;
        }
        JumpScreenButton.Tag = target.Value;
        JumpScreenButton.Content = $"跳到投屏开始 · {ReplayTimelineLogic.FmtClock(target.Value)}";
        JumpScreenButton.Visibility = Visibility.Visible;
    }

    private void OnJumpScreenClick(object sender, RoutedEventArgs e)
    {
        // The target comes from Tag as a long set by RefreshJumpButton, and SeekAndPlay also
        // starts playback.
        if (_engine == null || JumpScreenButton.Tag is not long target) return;
        SeekAndPlay(target);
    }

    // ==========================================================
    // 按钮 / 滑块事件
    // ==========================================================

    private void ToggleFocusMode()
    {
        if (_focusMode)
        {
            _focusMode = false;
            WindowState = _prevWindowState == WindowState.Minimized ? WindowState.Normal : _prevWindowState;
        }
        else
        {
            _prevWindowState = WindowState;
            _focusMode = true;
            WindowState = WindowState.Maximized;
        }
        FullscreenButton.Content = ReplayGlyphs.StageIcon("fullscreen");
        FullscreenButton.ToolTip = _focusMode ? "退出全屏" : "全屏";
        UpdateResponsiveLayout();
        RefreshPipVisibility();
        LayoutPips();
        RefreshRails();
    }

    private void OnFullscreenClick(object sender, RoutedEventArgs e) => ToggleFocusMode();

    /// <summary>
    /// Hooked to PreviewKeyDown, so it sees Escape before focused children do. Escape is handled
    /// only while in focus mode.
    /// </summary>
    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && _focusMode)
        {
            ToggleFocusMode();
            e.Handled = true;
        }
    }

    /// <summary>
    /// No refresh follows here, so the play glyph updates on the next 250 ms tick.
    /// </summary>
    private void OnPlayClick(object sender, RoutedEventArgs e) => _engine?.TogglePlay();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The generation and share text are captured before awaiting the clipboard, so a payload swap
    /// during the retries drops this result. The feedback label lasts 1.8 s. An older timer is
    /// stopped, and the ReferenceEquals check keeps a superseded timer from resetting a newer
    /// label.
    /// </summary>
    private async void OnCopyLinkClick(object sender, RoutedEventArgs e)
    {
        var generation = _shareGeneration;
        var share = _shareText;
        if (share.Length == 0) return;

        var copied = await TrySetClipboardAsync(share);
        if (generation != _shareGeneration) return;   // 窗口已切到另一课，旧的复制结果不再显示
        if (!copied) NordeLixLog.D("replay share copy failed");
        CopyLinkButton.Content = copied ? "已复制" : "复制失败";
        _copyLinkTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1800) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!ReferenceEquals(_copyLinkTimer, timer)) return;
            _copyLinkTimer = null;
            CopyLinkButton.Content = CopyLinkLabel;
        };
        _copyLinkTimer = timer;
        timer.Start();
    }

    private const string CopyLinkLabel = "复制回放地址";

    // 剪贴板可能正被别的程序占着，失败时稍等再试，最多 8 次。
    private static async Task<bool> TrySetClipboardAsync(string text)
    {
        // Empty text returns false without touching the clipboard. Any exception waits 50 ms and
        // tries again, so the method gives up after about 400 ms. The await resumes on the UI
        // thread, which the clipboard call needs.
        if (string.IsNullOrEmpty(text)) return false;

        for (var i = 0; i < 8; i++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                await Task.Delay(50);
            }
        }
        return false;
    }

    private void OnRetryClick(object sender, RoutedEventArgs e)
    {
        // Hiding Retry before raising the event stops a second click from starting another retry
        // while the overlay is up.
        StateTitle.Text = "正在取回放…";
        StateDetail.Text = "";
        RetryButton.Visibility = Visibility.Collapsed;
        RetryRequested?.Invoke();
    }

    // ---- 倍速 / 音源 弹出菜单(向上弹,当前项 ✓) ----

    private void OnRateButtonClick(object sender, RoutedEventArgs e) => OpenMenu(RateButton);
    private void OnSoundButtonClick(object sender, RoutedEventArgs e) => OpenMenu(SoundButton);

    /// <summary>
    /// Opens the button's context menu on a left click, placed above the button and raised 6 px.
    /// Without a menu it does nothing.
    /// </summary>
    private static void OpenMenu(System.Windows.Controls.Button button)
    {
        var menu = button.ContextMenu;
        if (menu == null) return;
        menu.PlacementTarget = button;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.VerticalOffset = -6;
        menu.IsOpen = true;
    }

    private void OnRateMenuClick(object sender, RoutedEventArgs e)
    {
        // The Tag is parsed with the invariant culture, so "1.25" reads the same under any locale.
        // An unparseable tag leaves the rate unchanged. The menu is closed and the checkmarks
        // re-synced either way.
        if (sender is MenuItem item && item.Tag is string tag &&
            float.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            _engine?.SetPlaybackRate(v);
        if (RateButton.ContextMenu is { } m) m.IsOpen = false;
        RefreshRateUi();
    }

    private void OnSoundMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.Tag is string tag)
        {
            // The "mute" tag maps to a null audio source; any other tag is passed on as a role.
            var role = tag == "mute" ? (string?)null : tag;
            _engine?.SetAudioSource(role);
            NordeLixLog.D($"replay audio source: {role ?? "mute"}");
        }
        if (SoundButton.ContextMenu is { } m) m.IsOpen = false;
        RefreshSoundUi();
    }

    /// 路封面上的变体药丸 → 切该路的变体。
    private void OnVariantPicked(string role, string label)
    {
        var engine = _engine;
        if (engine == null) return;
        var state = engine.Tiles.Find(t => t.Runtime.Role == role);
        if (state == null || state.Runtime.ActiveIndex < 0
            || state.Runtime.ActiveIndex >= state.Runtime.Segments.Count) return;
        var seg = state.Runtime.Segments[state.Runtime.ActiveIndex];
        var picked = seg.Seg.Variants.FindAll(v => v.Playable)
            .Find(v => (v.Label.Length > 0 ? v.Label : v.Kind) == label);
        if (picked == null) return;
        _variantSig[role] = "";                       // 强制重绘药丸高亮
        engine.PickVariant(role, picked.Kind);
        NordeLixLog.D($"replay variant picked: role={role} kind={picked.Kind}");
    }

    private void OnSliderDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Marks a drag in progress so RefreshUi stops moving the thumb, and tells the engine a
        // scrub has begun.
        _userSeeking = true;
        _engine?.BeginScrub();
    }

    private void OnSliderUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A mouse-up without a matching mouse-down is ignored. Otherwise the released value,
        // truncated to whole ms, gets a synced seek.
        if (!_userSeeking) return;
        _userSeeking = false;
        _engine?.SeekToAndSync((long)ProgressSlider.Value);
    }

    private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Value changes made by RefreshUi arrive while _userSeeking is false and are ignored. Only
        // drag moves call SeekTo, which is the unsynced seek used during the scrub.
        if (!_userSeeking) return;
        _engine?.SeekTo((long)e.NewValue);
    }
}
