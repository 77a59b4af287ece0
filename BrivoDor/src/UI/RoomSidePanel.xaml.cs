/*
 * Drives a room side panel whose middle cell stacks several lists on top of each other and shows
 * one set at a time. Mode picks the standard layout (member ListBox with footer, transcript, chat)
 * or the classroom layout (scrollable member and chat-bubble cards, with no transcript tab,
 * mute-all or footer). ApplyMode hides what a layout does not use, then ShowTab picks the visible
 * list, composer and footer for a tab index and restyles the tab buttons. Clicks and Enter only
 * raise events; the host supplies content through the exposed ListBoxes, AppendBubble, SetBubbles
 * and SetClassMembers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrivoDor.UI;

public partial class RoomSidePanel : UserControl
{
    private RoomShellMode _mode;

    public event Action? CloseClicked;
    public event Action<int>? TabClicked;
    public event Action? MuteAllClicked;
    public event Action? CopyMeetingNoClicked;
    public event Action? InviteClicked;
    public event Action? SendChatClicked;
    public event Action? ChatInputEnter;

    public RoomSidePanel()
    {
        InitializeComponent();
        // Layout is applied now, so the first render matches the mode, and again on Loaded. In
        // classroom mode each application also selects the members tab and raises TabClicked(0).
        Loaded += (_, _) => ApplyMode();
        ApplyMode();
    }

    public RoomShellMode Mode
    {
        get => _mode;
        set { _mode = value; ApplyMode(); }
    }

    public bool IsClassroom => _mode == RoomShellMode.Classroom;
    public ListBox MembersListControl => MembersList;
    public ListBox TranscriptListControl => TranscriptList;
    public ListBox ChatListControl => ChatList;
    public string InputText { get => ChatInput.Text; set => ChatInput.Text = value; }

    public void FocusInput()
    {
        ChatInput.Focus();
        Keyboard.Focus(ChatInput);
    }

    private void ApplyMode()
    {
        // The classroom branch hides the standard-only controls and selects the members tab. The
        // standard branch restores mute-all, hides the classroom card lists and, when a classroom
        // card list was showing, selects the members tab; otherwise it leaves the current tab as it is.
        if (IsClassroom)
        {
            TranscriptTabButton.Visibility = Visibility.Collapsed;
            MuteAllButton.Visibility = Visibility.Collapsed;
            MemberFooter.Visibility = Visibility.Collapsed;
            MembersList.Visibility = Visibility.Collapsed;
            TranscriptList.Visibility = Visibility.Collapsed;
            ChatList.Visibility = Visibility.Collapsed;
            ShowTab(0, notify: true);  // 智链教室：默认成员
        }
        else
        {
            TranscriptTabButton.Visibility = Visibility.Visible;
            MuteAllButton.Visibility = Visibility.Visible;
            bool wasClassLayout = ClassMembersScroll.Visibility == Visibility.Visible
                || ClassChatScroll.Visibility == Visibility.Visible;
            ClassMembersScroll.Visibility = Visibility.Collapsed;
            ClassChatScroll.Visibility = Visibility.Collapsed;
            if (wasClassLayout) ShowTab(0, notify: true);
        }
    }

    /// <summary>
    /// Tabs are 0 members, 1 transcript, 2 chat. In classroom mode any non-zero index shows the
    /// chat cards, so tab 1 there highlights the chat button. In standard mode tab 1 shows
    /// TranscriptList with no composer or footer, and any index outside 0 to 2 collapses every
    /// list. TabClicked carries the index as passed, not the remapped one.
    /// </summary>
    public void ShowTab(int tab, bool notify = true)
    {
        bool classroom = IsClassroom;
        bool showMember = tab == 0;
        bool showTranslation = tab == 1 && !classroom;  // 智链教室已删此 Tab，强制 false 避免翻译列表出现
        bool showChat = tab == 2 || (classroom && tab == 1);
        if (classroom) showChat = tab != 0;  // 教室内非成员 Tab 均显示聊天卡片列表

        MembersList.Visibility = !classroom && showMember ? Visibility.Visible : Visibility.Collapsed;
        TranscriptList.Visibility = showTranslation ? Visibility.Visible : Visibility.Collapsed;
        ChatList.Visibility = !classroom && showChat ? Visibility.Visible : Visibility.Collapsed;
        ClassMembersScroll.Visibility = classroom && showMember ? Visibility.Visible : Visibility.Collapsed;
        ClassChatScroll.Visibility = classroom && showChat ? Visibility.Visible : Visibility.Collapsed;
        ChatComposer.Visibility = showChat ? Visibility.Visible : Visibility.Collapsed;
        // In classroom mode the footer keeps the collapsed state that ApplyMode gave it.
        if (!classroom) MemberFooter.Visibility = showMember ? Visibility.Visible : Visibility.Collapsed;

        ApplyTabVisual(MembersTabButton, showMember);
        ApplyTabVisual(TranscriptTabButton, showTranslation);
        ApplyTabVisual(ChatTabButton, showChat);
        if (notify) TabClicked?.Invoke(tab);
    }

    private static void ApplyTabVisual(Button button, bool selected)
    {
        // New brushes are built on each call, so no two buttons share a brush instance.
        var selectedText = new SolidColorBrush(Color.FromRgb(0x00, 0x4B, 0x98));
        var normalText = new SolidColorBrush(Color.FromRgb(0x5B, 0x6F, 0x83));
        var selectedBg = new SolidColorBrush(Color.FromRgb(0xEA, 0xF5, 0xFD));
        button.Foreground = selected ? selectedText : normalText;
        button.Background = selected ? selectedBg : Brushes.Transparent;
    }

    public void AppendBubble(ChatBubbleEntry entry)
    {
        // Reuses the collection from an earlier AppendBubble or SetBubbles call; any other
        // ItemsSource, or none, is replaced by a new empty collection.
        if (ClassChatList.ItemsSource is not ObservableCollection<ChatBubbleEntry> bubbles)
        {
            bubbles = new ObservableCollection<ChatBubbleEntry>();
            ClassChatList.ItemsSource = bubbles;
        }
        bubbles.Add(entry);
        while (bubbles.Count > 500) bubbles.RemoveAt(0);
        // Scrolling is queued at Background priority so it runs after layout has measured the new
        // bubble.
        Dispatcher.BeginInvoke(new Action(() => ClassChatScroll.ScrollToEnd()), DispatcherPriority.Background);
    }

    public void SetBubbles(IReadOnlyList<ChatBubbleEntry> entries)
    {
        // Entries are copied into a new observable collection, so later AppendBubble calls can add
        // to it.
        var bubbles = new ObservableCollection<ChatBubbleEntry>(entries);
        ClassChatList.ItemsSource = bubbles;
        Dispatcher.BeginInvoke(new Action(() => ClassChatScroll.ScrollToEnd()), DispatcherPriority.Background);
    }

    public void SetClassMembers(IReadOnlyList<PanelMemberEntry> members)
    {
        ClassMembersList.ItemsSource = members;
    }

    public void ScrollChatToEnd()
    {
        // Deferred in the same way as the bubble scrolls. An empty standard chat list is left
        // where it is.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsClassroom)
            {
                ClassChatScroll.ScrollToEnd();
                return;
            }
            if (ChatList.Items.Count > 0)
                ChatList.ScrollIntoView(ChatList.Items[ChatList.Items.Count - 1]);
        }), DispatcherPriority.Background);
    }

    private void OnMembersTabClick(object sender, RoutedEventArgs e) => ShowTab(0);
    private void OnTranscriptTabClick(object sender, RoutedEventArgs e) => ShowTab(1);
    private void OnChatTabClick(object sender, RoutedEventArgs e) => ShowTab(2);
    private void OnMuteAllClick(object sender, RoutedEventArgs e) => MuteAllClicked?.Invoke();
    private void OnClosePanelClick(object sender, RoutedEventArgs e) => CloseClicked?.Invoke();
    private void OnCopyMeetingNoClick(object sender, RoutedEventArgs e) => CopyMeetingNoClicked?.Invoke();
    private void OnInviteClick(object sender, RoutedEventArgs e) => InviteClicked?.Invoke();
    private void OnSendChatClick(object sender, RoutedEventArgs e) => SendChatClicked?.Invoke();

    private void OnChatInputKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter is marked handled so the TextBox does not act on it and the host can send.
        // Shift+Enter passes through to the TextBox.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        ChatInputEnter?.Invoke();
    }
}
