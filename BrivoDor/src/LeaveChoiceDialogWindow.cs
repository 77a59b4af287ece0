/*
 * Shows a leave choice over an owner window: a dimmed full-window mask with a centred card whose
 * title, body and buttons are filled in by SetContent. The caller sets the content, subscribes to
 * ChoiceMade and calls ShowOver, which sizes the window to the owner's frame and focuses the safe
 * button; Loaded then fades and scales the card in. A button click or Esc reports one Choice and
 * closes the window, while Enter is swallowed. After Detach the window still closes, but no choice
 * is reported.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 学生主动退出时的「选对话框」(结束本节课 / 暂时离开 / 取消)。
/// 全屏暗遮罩 + 居中选择卡;Esc 等同取消,回车被吞,只认显式按钮。
/// </summary>
public sealed class LeaveChoiceDialogWindow : Window
{
    public enum Choice { Cancel, Away, End }

    private readonly Border _mask;
    private readonly Border _card;
    private readonly StackPanel _stack = new StackPanel();
    private readonly TextBlock _titleText;
    private readonly TextBlock _bodyText;
    private readonly StackPanel _buttonRow;
    /// <summary>
    /// Button that gets focus in ShowOver: the Cancel button if one was given, else the first
    /// non-End button, else null.
    /// </summary>
    private Button? _safeButton;

    /// <summary>
    /// Shared by the card's RenderTransform and the entrance storyboard; starting at 0.92 lets the
    /// card grow to full size as it fades in.
    /// </summary>
    private readonly ScaleTransform _cardScale = new ScaleTransform(0.92, 0.92);
    /// <summary>
    /// Set by PlayEntrance and SkipEntranceForShot so the animation runs at most once and never
    /// replays over a final state that was set directly.
    /// </summary>
    private bool _entrancePlayed;
    private bool _detached;

    /// <summary>用户的选择(点按钮或按 Esc 时发出,随后 Close)。<see cref="Detach"/> 之后不再发。</summary>
    public event Action<Choice>? ChoiceMade;

    public bool IsExpiryConfirm { get; set; }

    public LeaveChoiceDialogWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true;
        // Manual startup location keeps the position set by OverlayPlacement instead of letting
        // WPF choose one.
        WindowStartupLocation = WindowStartupLocation.Manual;

        // FindResource throws when a key is missing, so PanelBg, TextPrimary and TextSecondary
        // must exist in the application resources.
        Func<object, object> resources = Application.Current.FindResource;

        // 全屏暗遮罩:把后面的屏幕弱化,突出选择卡。
        var mask = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x73, 0x00, 0x00, 0x00))
        };
        _mask = mask;

        _cardScale.ScaleX = 0.92;
        _cardScale.ScaleY = 0.92;

        var card = new Border
        {
            Background = (Brush)resources("PanelBg"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 20, 22, 18),
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _cardScale,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 28,
                ShadowDepth = 6,
                Direction = 270,
                Opacity = 0.55,
                Color = Colors.Black
            }
        };
        _card = card;

        _titleText = new TextBlock
        {
            Text = "结束这节课?",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)resources("TextPrimary"),
            TextWrapping = TextWrapping.Wrap
        };

        _bodyText = new TextBlock
        {
            Text = "",
            FontSize = 15,
            Foreground = (Brush)resources("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        _buttonRow = buttonRow;

        _stack.Children.Add(_titleText);
        _stack.Children.Add(_bodyText);
        _stack.Children.Add(_buttonRow);

        card.Child = _stack;

        // The mask is added first so the card draws above it; the mask fills the whole grid while
        // the card stays centred.
        var root = new Grid();
        root.Children.Add(mask);
        root.Children.Add(card);
        Content = root;

        // 入场动画:首帧必须透明,否则会闪一下全屏暗幕。
        mask.Opacity = 0;
        card.Opacity = 0;

        Loaded += (_, _) => PlayEntrance();
    }

    /// <summary>填标题/正文并给出按钮。warning 控制橙色标题。</summary>
    public void SetContent(string title, string body, bool warning, params (string Text, Choice Choice)[] buttons)
    {
        _titleText.Text = title;
        _titleText.Foreground = warning
            ? new SolidColorBrush(Color.FromRgb(0xF2, 0x8C, 0x4B))
            : (Brush)Application.Current.FindResource("TextPrimary");
        _bodyText.Text = body;

        // Clearing the row and resetting _safeButton lets SetContent be called again with a
        // different set of buttons.
        _buttonRow.Children.Clear();
        _safeButton = null;
        Button? firstSafe = null;
        // Example: (Away, End, Cancel) makes Cancel the safe button; (Away, End) falls back to
        // Away; (End) alone leaves no safe button, so ShowOver focuses nothing.
        foreach (var (text, choice) in buttons)
        {
            var captured = choice;
            var isEnd = choice == Choice.End;
            var btn = new Button
            {
                Content = text,
                Style = (Style)Application.Current.FindResource("DarkSmallButton"),
                Height = 34,
                MinWidth = 96,
                Margin = new Thickness(0, 0, 10, 0)
            };

            if (isEnd)
            {
                // 结束本节课用 CtrlOffBg 醒目色,避免学生误选。
                btn.Background = (Brush)Application.Current.FindResource("CtrlOffBg");
                btn.Foreground = Brushes.White;
                btn.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                firstSafe ??= btn;
                // If more than one Cancel button is given, the last one wins.
                if (choice == Choice.Cancel)
                    _safeButton = btn;
            }

            // The choice is reported before Close, so ChoiceMade handlers run while the window is
            // still open.
            btn.Click += (_, _) =>
            {
                RaiseChoice(captured);
                Close();
            };

            _buttonRow.Children.Add(btn);
        }

        _safeButton ??= firstSafe;
    }

    /// <summary>置于 owner 之上并铺满其窗口区域,焦点交给安全按钮。</summary>
    public void ShowOver(Window owner)
    {
        Owner = owner;
        // Copying Topmost keeps the dialog above an owner that is itself topmost.
        Topmost = owner.Topmost;

        // Placing before Show puts the first frame in the right spot. Placing again after Show
        // sets the exact physical rectangle once the window has a handle.
        OverlayPlacement.PlaceBeforeShow(this, owner);
        Show();
        OverlayPlacement.PlaceAfterShow(this, owner);

        _safeButton?.Focus();
    }

    private void PlayEntrance()
    {
        if (_entrancePlayed)
            return;
        _entrancePlayed = true;

        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };

        // All four animations share one storyboard with no start offset. The card fade, both scale
        // axes and the mask fade therefore run together for 220 ms and hold their end value of 1.
        var sb = new Storyboard();
        Anim(_card, OpacityProperty, 0, 1, ease, sb);
        Anim(_cardScale, ScaleTransform.ScaleXProperty, 0.92, 1, ease, sb);
        Anim(_cardScale, ScaleTransform.ScaleYProperty, 0.92, 1, ease, sb);
        Anim(_mask, OpacityProperty, 0, 1, ease, sb);
        sb.Begin(this);
        NordeLixLog.D("leaveChoice dialog: 弹出(结束选择框)");
    }

    private static void Anim(DependencyObject target, DependencyProperty property, double from, double to, IEasingFunction ease, Storyboard sb)
    {
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, new PropertyPath(property));
        sb.Children.Add(animation);
    }

    /// <summary>屏幕截图「预览对话框」用:关掉入场动画,一次弹上最终态(静态合成要的是可见帧)。</summary>
    public void SkipEntranceForShot()
    {
        // Marking the entrance as played stops Loaded from animating these final values back up
        // from zero.
        _entrancePlayed = true;
        _mask.Opacity = 1;
        _card.Opacity = 1;
        _cardScale.ScaleX = 1;
        _cardScale.ScaleY = 1;
    }

    private void RaiseChoice(Choice choice)
    {
        // Checked here so that clicks and Esc after Detach still close the window but report
        // nothing.
        if (_detached)
            return;
        ChoiceMade?.Invoke(choice);
    }

    /// <summary>
    /// Esc = 取消并关闭。回车被吞,不进 ChoiceMade,只认显式按钮(防止手边被碰的回车把课程置空);日志留痕。
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RaiseChoice(Choice.Cancel);
            Close();
            e.Handled = true;
            return;
        }

        // Handling Enter in the preview pass stops it before it reaches the focused button, which
        // Enter would otherwise click.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            NordeLixLog.D("leaveChoice dialog: 回车被吞(结束课程只认显式点击)");
        }
    }

    /// <summary>抹掉事件出口:之后的按钮或按键都不再发 ChoiceMade。</summary>
    public void Detach()
    {
        // The flag is set as well as dropping subscribers, so handlers added to ChoiceMade later
        // still never fire.
        _detached = true;
        ChoiceMade = null;
    }
}
