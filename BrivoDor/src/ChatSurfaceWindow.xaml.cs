/*
 * Always-on-top, non-activating chat panel whose layout is fixed at construction by mode. Meeting
 * mode uses a line-style message list with an empty hint and three tabs; the other mode uses a
 * bubble list and only two tabs. Messages live in an ObservableCollection that may be shared with
 * the caller, and Append caps it at 500 entries. Close, send, drag and tab changes are raised as
 * events so the owner decides what happens, and Detach clears those events. Once the handle exists
 * the window is excluded from capture and clipped to a rounded region, and the region is reapplied
 * on Loaded and on every resize.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NordeLix;
using BrivoDor.UI;

namespace BrivoDor;

/// <summary>共用的互动浮窗:会议模式为消息列表 / 成员 / 课堂记录三个页;IWB 模式为气泡消息与成员。
/// 窗体不进屏幕采集,窗形为圆角。消息集合可由上层传入共用。</summary>
public sealed partial class ChatSurfaceWindow : Window
{
    /// <summary>Width of the invisible border the docked panel extends beyond its host, in DIP.</summary>
    public const int ResizeBorderThickness = 6;

    /// <summary>
    /// Set once here; ShowTab, ScrollToEnd and Send all branch on it.
    /// </summary>
    private readonly ChatSurfaceMode _mode;
    private readonly ObservableCollection<ChatBubbleEntry> _history;
    private readonly bool _ownsHistory;

    /// <summary>关闭按钮点下时发,由上层决定如何关闭。</summary>
    public event Action? CloseClicked;
    /// <summary>IWB 模式的发送(输入框内容由上层读取)。</summary>
    public event Action? SendClicked;
    /// <summary>会议模式的发送:带输入框文字,发完清空输入框。</summary>
    public event Action<string>? SendRequested;
    /// <summary>窗体被用户拖过。</summary>
    public event Action? UserDragged;
    /// <summary>tab 切换,参数为是否切到成员页。</summary>
    public event Action<bool>? TabChanged;

    /// <summary>当前露出的 tab。</summary>
    public PanelTab ActiveTab { get; private set; } = PanelTab.Messages;
    /// <summary>
    /// When a collection is passed in, Append and its 500-entry trimming change the caller's
    /// collection too.
    /// </summary>
    public ChatSurfaceWindow(ChatSurfaceMode mode, ObservableCollection<ChatBubbleEntry>? history = null)
    {
        InitializeComponent();
        AppIcon.Apply(this);
        _mode = mode;
        // 传入时共用上层的消息集合,否则自建。
        _ownsHistory = history == null;
        _history = history ?? new();
        if (_mode == ChatSurfaceMode.Lines)
        {
            Title = "会议互动";
            Width = 360; Height = 520;
            ShowActivated = false;
            HeaderRow.Height = new GridLength(48);
            ChatHeader.Margin = new Thickness(16, 0, 10, 0);
            TitleText.Text = "会议互动";
            TitleText.FontSize = 16.5;
            // 人数只在成员页显示。
            MemberCountText.Visibility = Visibility.Collapsed;
            ComposerRow.Padding = new Thickness(12, 10, 12, 10);
            ComposerRow.BorderThickness = new Thickness(0, 1, 0, 0);
            TabRow.Visibility = Visibility.Visible;
            TabTranscript.Visibility = Visibility.Visible;
            BubbleScroll.Visibility = Visibility.Collapsed;        // 消息区用列表样式(细线分隔而非气泡)
            MemberScroll.Visibility = Visibility.Collapsed;
            TranscriptScroll.Visibility = Visibility.Collapsed;
            LineHost.Visibility = Visibility.Visible;
            HeaderLine.Visibility = Visibility.Visible;
            LineList.ItemsSource = _history;
            // Only meeting mode listens, so the empty hint and auto-scroll also follow items added
            // to the shared collection from outside.
            _history.CollectionChanged += OnHistoryChanged;
            Closed += (_, _) => _history.CollectionChanged -= OnHistoryChanged;
            UpdateEmptyHint();
            // notify is false because no TabChanged handler can be attached yet.
            ShowTab(PanelTab.Messages, notify: false);
        }
        else
        {
        Title = "课堂互动";
        Width = 336;
        Height = 460;
        ShowActivated = false;
        HeaderRow.Height = new GridLength(54);
        ChatHeader.Margin = new Thickness(18, 0, 12, 0);
        TitleText.Text = "课堂互动";
        TitleText.FontSize = 17;
        ComposerRow.Padding = new Thickness(14, 0, 14, 14);
        ComposerRow.BorderThickness = new Thickness(0);
        // MemberCountText is not collapsed in this mode and ShowTab leaves it alone here, so a
        // count set by SetMembers stays visible on every tab.
        TabRow.Visibility = Visibility.Visible;
        TabTranscript.Visibility = Visibility.Collapsed;   // IWB 模式不用课堂记录页
        TranscriptScroll.Visibility = Visibility.Collapsed;
        LineHost.Visibility = Visibility.Collapsed;        // IWB 模式用气泡样式
        BubbleList.ItemsSource = _history;
        ShowTab(PanelTab.Messages, notify: false);
        }
        ChatHeader.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down. It returns only after release, so
            // UserDragged fires once the drag has ended.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            DragMove();
            UserDragged?.Invoke();
        };
        SourceInitialized += (_, _) =>
        {
            // The result is only logged; the window still shows if the exclusion fails. The region
            // is applied here as well because this is the first point where the handle exists.
            var ok = Win32.TryExcludeFromCapture(new WindowInteropHelper(this).Handle);   // 聊天内容不得进采集画面
            NordeLixLog.D($"chat surface: 聊天窗 WDA 排除 {(ok ? "OK" : "FAIL")}");
            ApplyRegion();
        };
        // The region is in device pixels taken from Width and Height, so it must be rebuilt
        // whenever the size changes.
        Loaded += (_, _) => ApplyRegion();
        SizeChanged += (_, _) => ApplyRegion();
    }

    public string InputText { get => ChatInput.Text; set => ChatInput.Text = value; }

    /// <summary>把光标送进输入框(显式设置键盘焦点)。</summary>
    public void FocusInput()
    {
        ChatInput.Focus();
        Keyboard.Focus(ChatInput);
    }

    /// <summary>切换内容页;notify 时发 TabChanged。</summary>
    public void ShowTab(PanelTab tab, bool notify = true)
    {
        ActiveTab = tab;
        // Members is the only tab reported through TabChanged; Messages counts as "neither members
        // nor transcript".
        var metaVisible = tab == PanelTab.Members;
        var transcriptVisible = tab == PanelTab.Transcript;
        if (_mode == ChatSurfaceMode.Lines)
        {
            // 消息 / 成员 / 记录三选一
            var bubbles = !metaVisible && !transcriptVisible;
            LineHost.Visibility = bubbles ? Visibility.Visible : Visibility.Collapsed;
            MemberScroll.Visibility = metaVisible ? Visibility.Visible : Visibility.Collapsed;
            TranscriptScroll.Visibility = transcriptVisible ? Visibility.Visible : Visibility.Collapsed;
            ComposerRow.Visibility = bubbles ? Visibility.Visible : Visibility.Collapsed;   // 只有消息页有输入框
            MemberCountText.Visibility = metaVisible ? Visibility.Visible : Visibility.Collapsed;
            ApplyTabVisual(TabMembers, metaVisible);
            ApplyTabVisual(TabTranscript, transcriptVisible);
            ApplyTabVisual(TabMessages, bubbles);
            // Moving between Messages and Transcript raises false both times, so handlers cannot
            // tell those two apart.
            if (notify) TabChanged?.Invoke(metaVisible);
        }
        else
        {
            // IWB:消息 / 成员二选一,不用记录页。
            BubbleScroll.Visibility = metaVisible ? Visibility.Collapsed : Visibility.Visible;
            ComposerRow.Visibility = metaVisible ? Visibility.Collapsed : Visibility.Visible;
            MemberScroll.Visibility = metaVisible ? Visibility.Visible : Visibility.Collapsed;
            TranscriptScroll.Visibility = Visibility.Collapsed;
            ApplyTabVisual(TabMessages, !metaVisible);
            ApplyTabVisual(TabMembers, metaVisible);
            if (notify) TabChanged?.Invoke(metaVisible);
        }
    }

    /// <summary>tab 高亮:浅蓝底 + 深蓝字;未选中透明底、灰字。</summary>
    private static void ApplyTabVisual(Button button, bool selected)
    {
        button.Background = selected ? new SolidColorBrush(Color.FromRgb(0xEA, 0xF5, 0xFD)) : Brushes.Transparent;
        button.Foreground = selected
            ? new SolidColorBrush(Color.FromRgb(0x00, 0x4B, 0x98))
            : new SolidColorBrush(Color.FromRgb(0x5B, 0x6F, 0x83));
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>会议成员列表,头部显示人数。</summary>
    public void SetMembers(IReadOnlyList<PanelMemberEntry> members)
    {
        MemberList.ItemsSource = members;
        // An empty list clears the count rather than showing zero.
        MemberCountText.Text = members.Count > 0 ? $"{members.Count} 人" : "";
    }

    /// <summary>课堂记录,刷新后滚到底。</summary>
    public void SetTranscript(IReadOnlyList<TranscriptEntry> lines)
    {
        TranscriptList.ItemsSource = lines;
        // Queued at Background priority so it runs after the new items are generated and laid out;
        // scrolling at once would stop at the old end.
        Dispatcher.BeginInvoke(() => TranscriptScroll.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Background);
    }

    public void Append(string sender, string text, bool mine)
    {
        // Removing from the front keeps the newest 500. Each removal raises CollectionChanged,
        // which in meeting mode runs OnHistoryChanged again.
        _history.Add(new ChatBubbleEntry { Sender = sender, Text = text, Mine = mine });
        while (_history.Count > 500) _history.RemoveAt(0);
        // In meeting mode OnHistoryChanged scrolls on every change anyway, whichever tab is
        // active.
        if (ActiveTab == PanelTab.Messages) ScrollToEnd();
    }

    public void ScrollToEnd()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_mode == ChatSurfaceMode.Lines) { LineScroll.ScrollToEnd(); return; }
            BubbleScroll.ScrollToEnd();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnHistoryChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateEmptyHint();
        ScrollToEnd();
    }

    private void UpdateEmptyHint() => EmptyHint.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>圆角窗形(半径 20,按 DPI 换算)。</summary>
    private void ApplyRegion()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        // TransformToDevice gives the DPI scale. Before a composition target exists it falls back
        // to 1:1.
        var dpi = PresentationSource.FromVisual(this) is HwndSource source && source.CompositionTarget != null
            ? source.CompositionTarget.TransformToDevice
            : Matrix.Identity;
        // At 150% scale, 360×520 becomes 540×780 with r = 30, so the corner ellipse is 60 pixels
        // across.
        var w = (int)Math.Ceiling(Width * dpi.M11);
        var h = (int)Math.Ceiling(Height * dpi.M22);
        int r = (int)Math.Round(20 * dpi.M11);
        if (w <= 0 || h <= 0) return;
        // The extra pixel makes up for GDI leaving out the region's right and bottom edges. The
        // ellipse size is the diameter, 2r.
        var rgn = Win32.CreateRoundRectRgn(0, 0, w + 1, h + 1, r * 2, r * 2);
        Win32.SetWindowRgn(hwnd, rgn, true);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => CloseClicked?.Invoke();
    private void OnSendClick(object sender, RoutedEventArgs e) => Send();

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers are not checked, so Shift+Enter sends too.
        if (e.Key != Key.Enter) return;
        e.Handled = true;                           // 吞回车
        Send();
    }

    private void Send()
    {
        if (_mode == ChatSurfaceMode.Lines)
        {
            // Whitespace-only input is ignored and left in the box. The box is cleared before the
            // event, so a handler reading InputText sees "".
            var text = ChatInput.Text.Trim();
            if (text.Length == 0) return;
            ChatInput.Text = "";
            SendRequested?.Invoke(text);
            ChatInput.Focus();             // 发完继续打字
        }
        else
        {
            // The owner reads InputText and decides about trimming and clearing.
            SendClicked?.Invoke();
        }
    }

    private void OnTabClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // A missing or unknown tag falls back to the Messages tab.
        var tag = button.Tag as string;
        ShowTab(tag == "members" ? PanelTab.Members
            : tag == "transcript" ? PanelTab.Transcript
            : PanelTab.Messages);
    }

    /// <summary>断开全部事件订阅。</summary>
    public void Detach()
    {
        // Setting a field-like event to null inside the class drops every handler at once.
        CloseClicked = null;
        SendClicked = null;
        SendRequested = null;
        UserDragged = null;
        TabChanged = null;
    }
}
