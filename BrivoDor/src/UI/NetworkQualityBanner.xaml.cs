/*
 * Shows a warning glyph beside a title and a wrapping detail line. The Compact property swaps the
 * padding, font sizes and detail width between a small and a larger layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoDor.UI;

public partial class NetworkQualityBanner : UserControl
{
    /// <summary>
    /// This starts true because the XAML's initial sizes are the same as the compact branch, so the
    /// constructor does not need to call ApplyCompact.
    /// </summary>
    private bool _compact = true;

    public NetworkQualityBanner()
    {
        InitializeComponent();
    }

    /// 紧凑（舞台/窗口画面上）= 小字号；标注工具栏里用 false 换成更易读的大字号。
    public bool Compact { get => _compact; set { _compact = value; ApplyCompact(); } }

    /// <summary>
    /// Both branches set the same six properties, so switching in either direction fully replaces
    /// the previous sizing.
    /// </summary>
    private void ApplyCompact()
    {
        if (_compact)
        {
            Panel.Padding = new Thickness(10, 5, 10, 5);
            WarnGlyph.FontSize = 14;
            WarnGlyph.Margin = new Thickness(0, 1, 6, 0);
            Title.FontSize = 13.5;
            Detail.FontSize = 12.5;
            Detail.MaxWidth = 260;
        }
        else
        {
            // 标注工具栏里：更易读的大字号
            Panel.Padding = new Thickness(14, 9, 14, 9);
            WarnGlyph.FontSize = 15;
            WarnGlyph.Margin = new Thickness(0, 0, 8, 0);
            Title.FontSize = 14.5;
            Detail.FontSize = 13.5;
            Detail.MaxWidth = 560;
        }
    }
}
