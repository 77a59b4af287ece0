/*
 * Builds a lesson-end prompt entirely in code: a full-window dimming mask with a centered card
 * that holds a title, body, hint and a right-aligned row of three buttons. Callers inject the text
 * and button state through the setters, then show the dialog either attached to an owner window or
 * at explicit screen bounds. A button click or Escape raises that choice's event and then closes
 * the window, and Detach empties all three events. The mask and card start invisible, and a
 * one-shot animation brings them in on Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using NordeLix;
using Brushes = System.Windows.Media.Brushes;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using Key = System.Windows.Input.Key;

namespace BrivoDor;

/// 课程结束提醒弹窗: 居中卡片 WindowStyle.None + 半透明纯黑遮罩,
/// 三按钮组: 不延时(关闭) / 延时10分钟(关闭) / 延时20分钟(默认隐藏, 由外部决定是否显示)。
/// 标题/正文/提示文字由外部通过 SetTitleText / SetBodyText / SetHintText 注入。
public sealed class ClassEndDialogWindow : Window
{
    readonly Border _mask;
    readonly Border _card;
    readonly TextBlock _titleText;
    readonly TextBlock _bodyText;
    readonly TextBlock _hintText;
    readonly Button _laterButton;
    readonly Button _extendButton;
    readonly Button _extend20Button;
    /// <summary>
    /// Shared by the card's RenderTransform and the entrance storyboard; it starts at 0.92 so the
    /// card grows to full size as it fades in.
    /// </summary>
    readonly ScaleTransform _cardScale = new (0.92, 0.92);
    /// <summary>
    /// Set once the entrance has run or been skipped, so a second Loaded does not replay it.
    /// </summary>
    bool _entrancePlayed;

    /// <summary>
    /// Each is raised just before the window closes; none fires when the window is closed any other
    /// way, since no closing handler raises them.
    /// </summary>
    public event Action? ExtendRequested;
    public event Action? Extend20Requested;
    public event Action? LaterRequested;

    public ClassEndDialogWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true;
        // Manual startup keeps WPF from centering the window itself; position comes from
        // ShowOver's placement calls or from ShowStandalone's explicit bounds.
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Captures the lookup as a method group; every key used below must exist in application
        // resources, or FindResource throws and construction fails.
        var res = Application.Current.FindResource;

        _mask = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x73, 0x00, 0x00, 0x00)) // 半透明纯黑
        };

        _cardScale.ScaleX = 0.92;
        _cardScale.ScaleY = 0.92;

        _card = new Border
        {
            Background = (Brush)res("PanelBg"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 20, 22, 18),
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _cardScale,
            Effect = new DropShadowEffect
            {
                BlurRadius = 28,
                ShadowDepth = 6,
                Direction = 270,
                Opacity = 0.55,
                Color = Colors.Black
            }
        };

        var content = new StackPanel();

        _titleText = new TextBlock
        {
            Text = "课程即将结束",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)res("TextPrimary")
        };
        content.Children.Add(_titleText);

        _bodyText = new TextBlock
        {
            Text = "距离结束时间还有 03:00。要延时 10 分钟吗?",
            FontSize = 15,
            Foreground = (Brush)res("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        content.Children.Add(_bodyText);

        _hintText = new TextBlock
        {
            Text = "不延时或不做选择,课程将在结束时间自动结束。",
            FontSize = 14,
            Foreground = (Brush)res("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Opacity = 0.8
        };
        content.Children.Add(_hintText);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };

        _laterButton = new Button
        {
            Content = "不延时",
            Style = (Style)res("DarkSmallButton"),
            Height = 34,
            MinWidth = 96,
            Margin = new Thickness(10, 0, 0, 0)
        };
        _laterButton.Click += (_, _) =>
        {
            LaterRequested?.Invoke();
            Close();
        };

        // This is the primary action, so it gets a highlighted background and white semibold text,
        // unlike the two buttons beside it.
        _extendButton = new Button
        {
            Content = "延时 10 分钟",
            Style = (Style)res("DarkSmallButton"),
            Height = 34,
            MinWidth = 110,
            Background = ClassroomUiMetrics.Brush("CtrlStateOnBg", "#0091DB"),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold
        };
        _extendButton.Click += (_, _) =>
        {
            ExtendRequested?.Invoke();
            Close();
        };

        // Stays collapsed until SetSecondaryExtendVisible(true), so by default only two buttons
        // take up space in the row.
        _extend20Button = new Button
        {
            Content = "延时 20 分钟",
            Style = (Style)res("DarkSmallButton"),
            Height = 34,
            MinWidth = 110,
            Margin = new Thickness(10, 0, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _extend20Button.Click += (_, _) =>
        {
            Extend20Requested?.Invoke();
            Close();
        };

        buttonRow.Children.Add(_laterButton);
        buttonRow.Children.Add(_extendButton);
        buttonRow.Children.Add(_extend20Button);
        content.Children.Add(buttonRow);

        _card.Child = content;

        // The Grid stacks the mask and the card in one cell, so the mask covers the whole window
        // and the card floats centered above it.
        var root = new Grid();
        root.Children.Add(_mask);
        root.Children.Add(_card);
        Content = root;

        // Both start transparent so nothing shows before PlayEntrance animates them to full
        // opacity.
        _mask.Opacity = 0;
        _card.Opacity = 0;
        Loaded += (_, _) => PlayEntrance();
    }

    public void SetTitleText(string text)
    {
        if (_titleText != null)
            _titleText.Text = text;
    }

    public void SetBodyText(string text)
    {
        if (_bodyText != null)
            _bodyText.Text = text;
    }

    public void SetHintText(string text)
    {
        if (_hintText != null)
            _hintText.Text = text;
    }

    public void SetSecondaryExtendVisible(bool visible)
    {
        if (_extend20Button != null)
            _extend20Button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Both extend buttons share the one extendEnabled flag, so they cannot be enabled separately.
    /// </summary>
    public void SetActionEnabled(bool laterEnabled, bool extendEnabled)
    {
        if (_laterButton != null)
            _laterButton.IsEnabled = laterEnabled;
        if (_extendButton != null)
            _extendButton.IsEnabled = extendEnabled;
        if (_extend20Button != null)
            _extend20Button.IsEnabled = extendEnabled;
    }

    /// <summary>
    /// Turns the prompt into an acknowledgment with a single button; its click, like Escape, still
    /// raises LaterRequested before closing.
    /// </summary>
    public void SetNoticeMode()
    {
        if (_laterButton != null)
            _laterButton.Content = "知道了";
        if (_extendButton != null)
            _extendButton.Visibility = Visibility.Collapsed;
        if (_extend20Button != null)
            _extend20Button.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Owner and Topmost are taken from the owner before Show so the dialog stacks with it. The two
    /// placement calls bracket Show, and that order must be kept.
    /// </summary>
    public void ShowOver(Window owner)
    {
        Owner = owner;
        Topmost = owner.Topmost;
        OverlayPlacement.PlaceBeforeShow(this, owner);
        Show();
        OverlayPlacement.PlaceAfterShow(this, owner);
    }

    /// <summary>
    /// Used when there is no owner: the dialog is forced topmost and activated so keyboard input,
    /// including Escape, reaches it.
    /// </summary>
    public void ShowStandalone(double left, double top, double width, double height)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
        Topmost = true;
        Show();
        Activate();
    }

    void PlayEntrance()
    {
        if (_entrancePlayed) return;
        _entrancePlayed = true;

        // All four animations share one 220 ms ease-out, so the mask fade, card fade and card
        // scale finish together. The storyboard's default hold keeps the final values after it
        // ends.
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var sb = new Storyboard();
        void Add(DependencyObject target, DependencyProperty prop, double from, double to)
        {
            var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = ease
            };
            Storyboard.SetTarget(a, target);
            Storyboard.SetTargetProperty(a, new PropertyPath(prop));
            sb.Children.Add(a);
        }

        Add(_card, OpacityProperty, 0, 1);
        Add(_cardScale, ScaleTransform.ScaleXProperty, 0.92, 1);
        Add(_cardScale, ScaleTransform.ScaleYProperty, 0.92, 1);
        Add(_mask, OpacityProperty, 0, 1);

        sb.Begin(this);
        NordeLixLog.D("classEnd dialog: 弹出(课程即将结束)");
    }

    /// <summary>
    /// Jumps straight to the finished look. Because the flag is set, a later Loaded finds the
    /// entrance already played and leaves these values alone.
    /// </summary>
    public void SkipEntranceForShot()
    {
        _entrancePlayed = true;
        _mask.Opacity = 1;
        _card.Opacity = 1;
        _cardScale.ScaleX = 1;
        _cardScale.ScaleY = 1;
    }

    /// <summary>
    /// Handling keys in the preview phase stops them before a focused button sees them; every key
    /// other than Escape and Enter passes through unhandled.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Esc 等同"不延时"; 回车直接吞掉, 延时只认显式点击。
        if (e.Key == Key.Escape)
        {
            LaterRequested?.Invoke();
            Close();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Return)
        {
            e.Handled = true;
            NordeLixLog.D("classEnd dialog: 回车被吞(延时只认显式点击)");
        }
    }

    /// 解除全部外部订阅, 防止关闭后仍回调。
    public void Detach()
    {
        ExtendRequested = null;
        Extend20Requested = null;
        LaterRequested = null;
    }
}
