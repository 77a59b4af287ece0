/*
 * Covers a participant's video area with an opaque layer that shows a coloured circle holding the
 * first character of their name, the name itself, an optional status row and an optional second
 * line. SetAvatar picks the initial and the circle colour through PaletteColor, or shows the
 * camera icon when the name is blank. SetHint switches the status row and the second line
 * independently. Every SizeChanged passes the control's actual size to DiameterFor, and
 * ApplyAvatarSize rescales the circle, the initial and the icon to match.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoDor;

// 对端"摄像头关了"占位:在画面区内居中显示"字母头像 + 姓名 + 状态小标"。
// 铺一层底色盖住冻住的视频帧;IsHitTestVisible="False":点击由下层控件处理。
// 头像尺寸按画面区宽高中较小者缩放(钳到 40–88)。
public partial class AvatarPlaceholderControl : UserControl
{
    // 相机关闭图标名。
    public const string CameraOffGlyph = "cam-off";

    // 对端离开时的图标名。
    public const string LeaveGlyph = "end";

    // 等待对方重连时的第二行提示。
    public const string WaitingSubHint = "等待对方重新加入…";

    /// <summary>
    /// Last diameter applied. It starts at 0, so the first real size (at least 40) always differs
    /// by more than 0.5 and gets applied.
    /// </summary>
    private double _avatarDiameter;

    /// <summary>
    /// Indexed by the name's character sum modulo the length. The last entry doubles as the
    /// blank-name colour.
    /// </summary>
    private static readonly Color[] Palette =
    {
        Color.FromRgb(47, 111, 181),
        Color.FromRgb(74, 95, 168),
        Color.FromRgb(63, 127, 118),
        Color.FromRgb(138, 106, 63),
        Color.FromRgb(138, 74, 85),
        Color.FromRgb(85, 96, 110),
    };

    public AvatarPlaceholderControl()
    {
        InitializeComponent();
        // 初始化即隐藏,之后的显隐由调用处切换。
        Visibility = Visibility.Collapsed;
        IsHitTestVisible = false;
        SizeChanged += (_, _) => ApplyAvatarSize();
        // Null shows the camera icon, hides the name and fills the circle with the last palette
        // entry. An empty hint collapses both the status row and the second line.
        SetAvatar(null);
        SetHint("");
    }

    /// <summary>遮罩底色。</summary>
    public Brush OverlayBackground
    {
        get => RootBorder.Background;
        set => RootBorder.Background = value;
    }

    /// <summary>状态行:图标 + 文字(hint 为空时整行隐藏);subHint 是第二行说明。</summary>
    public void SetHint(string hint, string? subHint = null, string icon = CameraOffGlyph)
    {
        hint ??= "";
        StatusText.Text = hint;
        StatusRow.Visibility = hint.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        var iconSource = icon ?? "";
        StatusIcon.Icon = iconSource;
        // The icon hides whenever the hint is empty, even if an icon name is given. An explicit
        // null icon becomes "" and also hides it.
        StatusIcon.Visibility = hint.Length == 0 || iconSource.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        var sub = subHint ?? "";
        SubText.Text = sub;
        SubText.Visibility = sub.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The name the placeholder shows (set from XAML); setting it goes through SetAvatar.</summary>
    public string UserName
    {
        get => NameText.Text;
        set => SetAvatar(value);
    }

    /// <summary>设置说话者字母头像;null/空白回落到默认相机图标。</summary>
    public void SetAvatar(string? name)
    {
        var trimmed = (name ?? "").Trim();
        var hasName = trimmed.Length > 0;
        // GetNextTextElement returns the whole first grapheme, so a surrogate pair or a combining
        // sequence stays intact. Letter case is kept as typed.
        AvatarInitial.Text = hasName ? FirstTextElement(trimmed) : "";
        AvatarInitial.Visibility = hasName ? Visibility.Visible : Visibility.Collapsed;
        AvatarIcon.Visibility = hasName ? Visibility.Collapsed : Visibility.Visible;
        AvatarCircle.Fill = new SolidColorBrush(PaletteColor(trimmed));
        NameText.Text = trimmed;
        NameText.Visibility = hasName ? Visibility.Visible : Visibility.Collapsed;
    }

    // 按姓名字符和取低饱和调色板颜色;空名取最后一个(灰)。
    public static Color PaletteColor(string name)
    {
        var key = (name ?? "").Trim();
        if (key.Length == 0) return Palette[^1];
        // Sums the UTF-16 code units, so equal names always get the same colour and anagrams share
        // one. For "Ann", 65+110+110 = 285, and 285 % 6 = 3.
        var hash = key.Aggregate(0, (h, c) => h + c);
        return Palette[hash % Palette.Length];
    }

    /// <summary>按画面区尺寸计算头像直径:宽高较小者的 34% 钳到 40–88。</summary>
    public static double DiameterFor(double width, double height)
    {
        var dimension = Math.Min(width, height);
        // A NaN or zero size, as before layout, returns 0, which ApplyAvatarSize treats as "leave
        // as is".
        if (double.IsNaN(dimension) || dimension <= 0) return 0;
        // For 200×150, 150 × 0.34 = 51. For 100, 34 clamps up to 40. For 400, 136 clamps down to
        // 88.
        return Math.Clamp(dimension * 0.34, 40, 88);
    }

    private void ApplyAvatarSize()
    {
        var diameter = DiameterFor(ActualWidth, ActualHeight);
        // Changes under half a pixel are skipped, so small size jitter does not resize the
        // children again.
        if (diameter <= 0 || Math.Abs(diameter - _avatarDiameter) < 0.5) return;
        _avatarDiameter = diameter;
        AvatarCircle.Width = diameter;
        AvatarCircle.Height = diameter;
        // At diameter 51 the initial gets font size 23.42 and the icon becomes 21.42 square.
        AvatarInitial.FontSize = diameter * 0.42 + 2;
        AvatarIcon.Width = diameter * 0.42;
        AvatarIcon.Height = diameter * 0.42;
    }

    private static string FirstTextElement(string name)
        => name.Length == 0 ? "" : StringInfo.GetNextTextElement(name);
}
