/*
 * Builds the prompt in code: a dimming mask and a centered card share one grid, both start
 * transparent, and Loaded runs a one-shot entrance storyboard. Both buttons raise their event
 * first and then close the window. Esc takes the same path as 继续等待, while Enter is swallowed.
 * ShowOver attaches the dialog to an owner so that placement and topmost follow that window.
 * Detach clears the two events so a closed dialog no longer calls back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 课堂内弹窗——参会者全部离线后上屏。
///
/// 半透明蒙版压暗 + 居中卡片,可以「结束课堂」,也可以「继续等待」。
///
/// 入场动画:卡片从 x0.92 缩放到 x1 并淡入,蒙版只淡入,220ms 缓出。
///
/// 按键:Esc = 继续等待;回车一律吞掉——结束课堂只认显式点击。
/// </summary>
public sealed class ClassOfflineDialogWindow : Window
{
    /// <summary>点「结束课堂」。</summary>
    public event Action? EndClassRequested;

    /// <summary>点「继续等待」或按 Esc —— 课堂不动,弹窗关掉。</summary>
    public event Action? Dismissed;

    private readonly Border _mask;
    private readonly Border _card;
    /// <summary>
    /// The card's RenderTransform and the entrance storyboard share this object, so the animation
    /// scales the card by animating it directly.
    /// </summary>
    private readonly ScaleTransform _cardScale = new(0.92, 0.92);

    /// <summary>入场动画只播一次(<see cref="PlayEntrance"/> 与 <see cref="SkipEntranceForShot"/> 都会维护它)。</summary>
    private bool _entrancePlayed;

    public ClassOfflineDialogWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true; // 这是强制处理弹窗,要接住按键(但回车会被主动吞掉,只认点击)
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Looks up application-level resources. FindResource throws when a key is absent, so every
        // key used below must exist in the app's resources.
        object R(object key) => Application.Current.FindResource(key);

        // 蒙版:半透明压暗 + 居中卡片。
        var mask = new Border { Background = new SolidColorBrush(Color.FromArgb(0x73, 0x00, 0x00, 0x00)) };
        _mask = mask;

        _cardScale.ScaleX = _cardScale.ScaleY = 0.92;
        var card = new Border
        {
            Background = (Brush)R("PanelBg"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 20, 22, 18),
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _cardScale,
            Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Direction = 270, Opacity = 0.55, Color = Colors.Black },
        };
        _card = card;

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = "参会者已全部离线",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)R("TextPrimary"),
        });
        stack.Children.Add(new TextBlock
        {
            Text = "教室里已经没有参会者了。可以结束课堂,也可以继续等待参会者重新进入。",
            FontSize = 15,
            Foreground = (Brush)R("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        });

        // 「继续等待」在前、「结束课堂」在后——后者是破坏性动作。
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var endButton = new Button
        {
            Content = "结束课堂",
            Style = (Style)R("DarkSmallButton"),
            Height = 34,
            MinWidth = 96,
            Margin = new Thickness(10, 0, 0, 0),
            Background = (Brush)R("CtrlOffBg"),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
        };
        // Raises the event before Close, so a handler still sees the open dialog.
        // EndClassRequested is raised nowhere else.
        endButton.Click += (_, _) => { EndClassRequested?.Invoke(); Close(); };
        // endButton carries the 10-pixel left margin, so it is the one that spaces the pair.
        var keepButton = new Button { Content = "继续等待", Style = (Style)R("DarkSmallButton"), Height = 34, MinWidth = 96 };
        keepButton.Click += (_, _) => { Dismissed?.Invoke(); Close(); };
        buttons.Children.Add(keepButton);
        buttons.Children.Add(endButton);
        stack.Children.Add(buttons);

        card.Child = stack;

        var grid = new Grid();
        // The mask is added before the card, so it draws underneath. Both fill the same grid cell,
        // and the mask stretches across the whole window.
        grid.Children.Add(mask);
        grid.Children.Add(card);
        Content = grid;

        // 初始透明,由入场动画淡入。
        _mask.Opacity = 0;
        _card.Opacity = 0;
        // Loaded starts the animation. Without it both layers stay at opacity 0 and the window
        // shows nothing.
        Loaded += (_, _) => PlayEntrance();
    }

    /// <summary>
    /// 在画布所在显示器上弹出,定位交给 <see cref="OverlayPlacement"/>。
    /// </summary>
    public void ShowOver(Window owner)
    {
        Owner = owner;
        // 顶层跟随承载它的窗口。
        Topmost = owner.Topmost;
        // Placement is split around Show: one step runs before the window is shown and one after.
        OverlayPlacement.PlaceBeforeShow(this, owner);
        Show();
        OverlayPlacement.PlaceAfterShow(this, owner);
    }

    /// <summary>入场动画:卡片 x0.92→x1 缩放 + 淡入,蒙版只淡入;二次缓出,220ms。</summary>
    private void PlayEntrance()
    {
        // Loaded can fire more than once, and SkipEntranceForShot may already have forced the
        // final state. The flag keeps either case from restarting at x0.92 and opacity 0.
        if (_entrancePlayed) return;
        _entrancePlayed = true;
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var sb = new Storyboard();
        DA(_card,                    UIElement.OpacityProperty, 0,    1.0);
        DA(_cardScale,               ScaleTransform.ScaleXProperty, 0.92, 1.0);
        DA(_cardScale,               ScaleTransform.ScaleYProperty, 0.92, 1.0);
        DA(_mask,                    UIElement.OpacityProperty, 0,    1.0);
        // Each animation has its target set directly, so Begin needs no name lookup. The window
        // only serves as the containing object.
        sb.Begin(this);
        NordeLixLog.D("offline dialog: 弹出(参会者已全部离线)");
        // Builds one 220 ms animation with the shared ease and adds it to sb, so all four tracks
        // start and end together.
        void DA(DependencyObject target, DependencyProperty prop, double from, double to)
        {
            var da = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease };
            Storyboard.SetTarget(da, target);
            Storyboard.SetTargetProperty(da, new PropertyPath(prop));
            sb.Children.Add(da);
        }
    }

    /// <summary>截图专用:跳过入场动画并直接压成最终静止态,
    /// 否则截到的是 x0.92 起始态的小卡片 + 半透明残影。</summary>
    public void SkipEntranceForShot()
    {
        // Setting the flag means a later Loaded won't start the animation and pull these final
        // values back to the start state.
        _entrancePlayed = true;
        _mask.Opacity = 1;
        _card.Opacity = 1;
        _cardScale.ScaleX = _cardScale.ScaleY = 1;
    }

    /// <summary>
    /// 按键:
    /// - Esc = 继续等待(触发 <see cref="Dismissed"/> 并关窗)。
    /// - 回车本窗一律吞掉——结束课堂只认显式点击。
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // This runs in the tunneling preview phase, so these keys are seen before the focused
        // button handles them.
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            Dismissed?.Invoke();
            Close();
            e.Handled = true;
            return;
        }
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marking Enter handled here stops it before it reaches a focused button. Focus
            // resting on 结束课堂 therefore cannot turn Enter into a click.
            e.Handled = true;
            NordeLixLog.D("offline dialog: 回车被吞(结束课堂只认显式点击)");
        }
    }

    /// <summary>
    /// 摘掉全部回调。
    /// </summary>
    public void Detach()
    {
        // Only the two events are cleared. The window is not closed by this.
        EndClassRequested = null;
        Dismissed = null;
    }
}
