/*
 * Shows one participant's video tile with its overlays, and defines the per-tile and per-segment
 * runtime state the replay engine keeps. The control never creates a player: the caller passes one
 * to SetPlayer, and the video surface's visibility is recomputed from whether a native player
 * exists and whether audio-only mode is on. SetBadge writes both the floating badge and the
 * compact header, so switching modes later needs no resend of text. User actions leave only as
 * events, and a guard stops the filling of the variant list from raising a pick. SegRuntime and
 * TileRuntime wrap server segments and tiles with mutable playback fields, and SyncAction subtypes
 * describe one correction step.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoDor;

/// <summary>
/// 单路画面砖。
///
/// 视频渲染用的是 FlyleafLib 的 `FlyleafHost`;本控件只接 player,不负责初始化。
/// </summary>
public partial class ReplayTileControl : UserControl, ITileVideoHost
{
    /// <summary>
    /// Status colours, shared by all tiles: green for playing, amber for the waiting and upload
    /// states, red for failure or ended, and dim for anything else.
    /// </summary>
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x6e, 0xe7, 0xa8));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xff, 0xd3, 0x6b));
    private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xff, 0x9a, 0x9d));
    private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(0x93, 0xa1, 0xbb));

    /// <summary>
    /// Set while SetVariants rebuilds the list, so OnVariantChanged ignores the selection changes
    /// that the rebuild causes.
    /// </summary>
    private bool _updatingVariants;
    /// <summary>
    /// Both flags feed UpdateVideoVisibility; they change only through SetPlayer and SetAudioOnly,
    /// which recompute visibility right away.
    /// </summary>
    private bool _hasPlayer;
    private bool _audioOnly;

    public ReplayTileControl()
    {
        InitializeComponent();
        VariantBox.Items.Clear();
    }

    public string Role { get; set; } = "";
    public bool Compact { get; private set; }

    /// <summary>码流档位被选中。</summary>
    public event Action<string>? VariantPicked;

    /// <summary>独立时钟的播放/暂停。</summary>
    public event Action? LocalPlayToggled;

    /// <summary>紧凑头被按下(拖动手柄)。</summary>
    public event Action<System.Windows.Input.MouseButtonEventArgs>? HeaderPressed;

    /// <summary>铺满模式没有砖的圆角和描边。</summary>
    public void SetStageMode(bool stage)
    {
        Shell.CornerRadius = stage ? new CornerRadius(0) : new CornerRadius(12);
        Shell.BorderThickness = stage ? new Thickness(0) : new Thickness(1);
        Badge.Margin = stage ? new Thickness(10) : new Thickness(8);
    }

    /// <summary>
    /// 紧凑头:显示顶部名称/状态条,其余元素缩小。
    /// </summary>
    public void SetCompact(bool compact)
    {
        Compact = compact;
        // The header row shrinks to zero height instead of being removed, so the video row stays
        // in Grid.Row 1 in both modes.
        HeaderRow.Height = compact ? new GridLength(26) : new GridLength(0);
        CompactHeader.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        // 紧凑头不画第二份浮层和偏移
        Badge.Visibility = compact ? Visibility.Collapsed : LabelText.Text.Length > 0 || StatusText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        OffsetText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        VariantBox.Width = compact ? 112 : 150;
        VariantBox.Height = compact ? 20 : 26;
        VariantBox.Margin = compact ? new Thickness(4) : new Thickness(8);
        VariantBox.FontSize = compact ? 11.5 : 14;
        PlaceholderText.FontSize = compact ? 12 : 15;
        PlaceholderText.Margin = compact ? new Thickness(8) : new Thickness(24);
        ShortNoteText.FontSize = compact ? 11 : 14;
        ShortNoteText.Padding = compact ? new Thickness(4, 2, 4, 2) : new Thickness(6, 3, 6, 3);
        AudioOnlyLabel.FontSize = compact ? 12 : 14;
        IndependentBar.Margin = compact ? new Thickness(4) : new Thickness(8);
        LocalClock.FontSize = compact ? 11.5 : 14;
        LocalPlayButton.Width = compact ? 24 : 30;
        LocalPlayButton.Height = compact ? 18 : 24;
    }

    /// <summary>把回放引擎播的 player 绑到视频面;传 null 则隐藏视频面。</summary>
    public void SetPlayer(ReplayMediaPlayer? player)
    {
        // Passing null clears the host's player. The flag checks the native player, so a wrapper
        // without one also hides the surface.
        VideoHost.Player = player?.NativePlayer;
        _hasPlayer = player?.NativePlayer is not null;
        UpdateVideoVisibility();
    }

    // 视频面要显式吃满父格,并随父格尺寸变化跟着变。
    private void OnVideoRowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clamped to at least 1 so an unmeasured or collapsed row never gives the host a zero
        // size.
        VideoHost.Width = Math.Max(1, VideoRow.ActualWidth);
        VideoHost.Height = Math.Max(1, VideoRow.ActualHeight);
    }

    private void UpdateVideoVisibility()
    {
        // Audio-only hides the video even when a player is attached, and shows its label even when
        // there is none.
        VideoHost.Visibility = _hasPlayer && !_audioOnly ? Visibility.Visible : Visibility.Collapsed;
        AudioOnlyText.Visibility = _audioOnly ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>只留声音、不显示画面。</summary>
    public void SetAudioOnly(bool on)
    {
        _audioOnly = on;
        UpdateVideoVisibility();
    }

    public void SetBadge(string label, string status, string offsetNote)
    {
        LabelText.Text = label;
        StatusText.Text = status;
        StatusText.Foreground = StatusBrush(status);
        OffsetText.Text = offsetNote;
        // In compact mode the badge stays hidden because the header shows the same label and
        // status; otherwise it shows if either text is non-empty. The header is written either
        // way, so a later SetCompact shows current values.
        Badge.Visibility = Compact ? Visibility.Collapsed : (label.Length > 0 || status.Length > 0 ? Visibility.Visible : Visibility.Collapsed);
        HeaderNameText.Text = label;
        HeaderStatusText.Text = status;
        HeaderStatusText.Foreground = StatusBrush(status);
    }

    public void SetPlaceholder(string text, bool error)
    {
        PlaceholderText.Text = text;
        PlaceholderText.Foreground = error ? Red : Dim;
        // An empty string hides the placeholder; the error flag only changes the colour.
        PlaceholderText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetShortNote(string text)
    {
        ShortNoteText.Text = text;
        ShortNoteBar.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>不到两个码流档时不露选择器。</summary>
    public void SetVariants(List<ReplayVariant> variants, string? currentKind)
    {
        _updatingVariants = true;
        try
        {
            VariantBox.Items.Clear();
            // With zero or one variant the list stays cleared and hidden; the finally block still
            // resets the guard after this early return.
            if (variants.Count <= 1)
            {
                VariantBox.Visibility = Visibility.Collapsed;
                return;
            }
            foreach (var v in variants)
                VariantBox.Items.Add(v.Label.Length > 0 ? v.Label : v.Kind);
            // A null or unknown currentKind selects the first entry; e.g. kinds [hd, sd] with "sd"
            // select index 1.
            var idx = variants.FindIndex(v => v.Kind == currentKind);
            VariantBox.SelectedIndex = idx >= 0 ? idx : 0;
            VariantBox.Visibility = Visibility.Visible;
        }
        finally
        {
            _updatingVariants = false;
        }
    }

    public void SetIndependent(bool independent, bool playing, string clock)
    {
        IndependentBar.Visibility = independent ? Visibility.Visible : Visibility.Collapsed;
        // When the bar is hidden, the button and clock keep their last content.
        if (!independent) return;
        LocalPlayButton.Content = ReplayGlyphs.PlayPause(playing, 12);
        LocalClock.Text = clock;
    }

    /// <summary>
    /// Exact status strings are matched; any other text, including empty, is dim.
    /// </summary>
    private static Brush StatusBrush(string status) => status switch
    {
        "播放中" => Green,
        "未开始" or "待补传" or "补传中" => Amber,
        "放不出来" or "已结束" => Red,
        _ => Dim,
    };

    private void OnVariantChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingVariants) return; // 铺码流列表时别把它当用户操作
        if (VariantBox.SelectedIndex < 0) return;
        // Raises the displayed text, which is the label when non-empty and otherwise the kind, so
        // subscribers receive that string rather than the kind itself.
        VariantPicked?.Invoke(VariantBox.SelectedItem as string ?? "");
    }

    private void OnLocalPlayClick(object sender, RoutedEventArgs e) => LocalPlayToggled?.Invoke();
    private void OnHeaderDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => HeaderPressed?.Invoke(e);
}
