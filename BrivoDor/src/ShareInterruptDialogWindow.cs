/*
 * Builds, entirely in code, a borderless modal that asks whether to interrupt another user's
 * screen share, and reports the answer as a bool. ShowConfirm resets the result, shows the window
 * modally over its owner and returns true only if the confirm button's click handler ran before
 * the window closed. When the window loads, the card fades in and grows from 92% to full size
 * once. SkipEntranceForShot, called before showing, puts the card straight into its final state
 * instead. Escape closes as a cancel and Enter is swallowed, so confirming needs an explicit
 * click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using NordeLix;

namespace BrivoDor;

public sealed class ShareInterruptDialogWindow : Window
{
    private readonly Border _card;
    private readonly ScaleTransform _cardScale;
    private bool _entrancePlayed;
    /// <summary>
    /// Set only by the confirm button; Escape, Cancel and any other way of closing leave it false.
    /// </summary>
    private bool _confirmed;

    public ShareInterruptDialogWindow()
    {
        // Kept in a field because the card uses it as its RenderTransform and the entrance
        // storyboard animates it directly.
        _cardScale = new ScaleTransform(0.92, 0.92);
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SizeToContent = SizeToContent.WidthAndHeight;

        // Brushes and the button style come from application resources; FindResource throws if a
        // key is absent, so these keys must exist before the dialog is constructed.
        var res = (object key) => Application.Current.FindResource(key);
        _cardScale.ScaleX = 0.92;
        _cardScale.ScaleY = 0.92;
        _card = new Border
        {
            Background = (Brush)res("PanelBg"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(22, 20, 22, 18),
            MinWidth = 380,
            MaxWidth = 460,
            Margin = new Thickness(1),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _cardScale
        };

        var root = new StackPanel();
        root.Children.Add(new TextBlock
        {
            Text = "他人正在共享",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)res("TextPrimary")
        });
        root.Children.Add(new TextBlock
        {
            Text = "他人正在共享，是否打断他人共享？",
            FontSize = 15,
            Foreground = (Brush)res("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };

        var cancelButton = new Button
        {
            Content = "取消",
            Style = (Style)res("DarkSmallButton"),
            Height = 34,
            MinWidth = 96,
            Margin = new Thickness(0, 0, 10, 0)
        };
        cancelButton.Click += (_, _) => Close();

        var confirmButton = new Button
        {
            Content = "打断共享",
            Style = (Style)res("DarkSmallButton"),
            Height = 34,
            MinWidth = 96,
            Background = (Brush)res("CtrlOffBg"),
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold
        };
        confirmButton.Click += (_, _) =>
        {
            _confirmed = true;
            Close();
        };

        buttons.Children.Add(cancelButton);
        buttons.Children.Add(confirmButton);
        root.Children.Add(buttons);
        _card.Child = root;
        Content = _card;
        // Starts invisible and reaches 1 only through the entrance animation or
        // SkipEntranceForShot.
        _card.Opacity = 0;

        Loaded += (_, _) => PlayEntrance();
    }

    public bool ShowConfirm(Window owner)
    {
        // Reset before showing so only a click made during this ShowDialog call counts; ShowDialog
        // blocks until Close runs.
        _confirmed = false;
        Owner = owner;
        ShowDialog();
        return _confirmed;
    }

    private void PlayEntrance()
    {
        // The flag lets the entrance run at most once, and lets SkipEntranceForShot suppress it by
        // setting the flag first.
        if (_entrancePlayed) return;
        _entrancePlayed = true;

        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var sb = new Storyboard();
        // Each animation runs for 220 ms with the shared ease-out, from the hidden state (opacity
        // 0, scale 0.92) to the resting state (1, 1); RenderTransformOrigin makes the card scale
        // about its centre.
        void Add(DependencyObject target, DependencyProperty prop, double from, double to)
        {
            var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = ease
            };
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, new PropertyPath(prop));
            sb.Children.Add(anim);
        }
        Add(_card, OpacityProperty, 0, 1);
        Add(_cardScale, ScaleTransform.ScaleXProperty, 0.92, 1);
        Add(_cardScale, ScaleTransform.ScaleYProperty, 0.92, 1);
        sb.Begin(this);
        NordeLixLog.D("shareInterrupt dialog: 弹出(他人正在共享)");
    }

    public void SkipEntranceForShot()
    {
        _entrancePlayed = true;
        _card.Opacity = 1;
        _cardScale.ScaleX = 1;
        _cardScale.ScaleY = 1;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape closes without touching _confirmed, so ShowConfirm returns false.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            // Handling Enter in the preview phase keeps it from reaching a focused button, so a
            // stray Enter cannot interrupt the other share.
            e.Handled = true;
            NordeLixLog.D("shareInterrupt dialog: 回车被吞(打断共享只认显式点击)");
        }
    }
}
