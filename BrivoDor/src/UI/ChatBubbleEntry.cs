/*
 * Display item for one chat bubble. Every layout and colour property derives from Mine, so your
 * own message sits on the right in a blue bubble with white text and a peer's sits on the left in
 * a pale bubble.
 */
using System.Windows;
using System.Windows.Media;

namespace BrivoDor.UI;

/// <summary>课堂聊天消息（气泡布局）（PanelFinal 风格）的数据载体。</summary>
public sealed class ChatBubbleEntry
{
    public bool Mine { get; init; }
    public string Sender { get; init; } = "";
    public string Text { get; init; } = "";

    /// <summary>本人消息在名字后加「(我)」；名字为空或本身就是「我」时只显示「我」。</summary>
    public string SenderDisplay =>
        Mine
            ? (Sender.Length > 0 && Sender != "我" ? $"{Sender}(我)" : "我")
            : Sender;

    public HorizontalAlignment Align => Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    public TextAlignment NameAlign => Mine ? TextAlignment.Right : TextAlignment.Left;

    /// <summary>
    /// The brushes are frozen so these shared static instances can serve every item without change
    /// tracking and from any thread.
    /// </summary>
    private static readonly Brush MineBubble = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0x91, 0xDB)));
    private static readonly Brush PeerBubble = Freeze(new SolidColorBrush(Color.FromRgb(0xF2, 0xF7, 0xF8)));
    private static readonly Brush PeerText = Freeze(new SolidColorBrush(Color.FromRgb(0x16, 0x32, 0x4A)));

    public Brush BubbleBrush => Mine ? MineBubble : PeerBubble;
    public Brush TextBrush => Mine ? Brushes.White : PeerText;
    /// <summary>
    /// CornerRadius runs top-left, top-right, bottom-right, bottom-left, so the sharp corner sits
    /// at the top on the sender's side.
    /// </summary>
    public CornerRadius Radius => Mine
        ? new CornerRadius(10, 4, 10, 10)
        : new CornerRadius(4, 10, 10, 10);

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
}
