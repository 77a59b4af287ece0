/*
 * Shows speaking feedback: CreateBadge hands out mic badges, and SetPulse attaches or removes an
 * animated ring around a button. Each button gets one PulseState, kept in a weak table. That state
 * adds a SpeakingPulseAdorner to the button's adorner layer when speaking turns on, and stops and
 * removes it when speaking turns off. If the layer is not available yet, the request is replayed
 * on the button's Loaded event. The frozen accent and off brushes are shared with the badge and
 * wave controls.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BrivoDor.UI;

public static class SpeakingIndicator
{
	internal static readonly Color AccentColor = Color.FromRgb(0, 145, 219);
	internal static readonly Color OffColor = Color.FromRgb(222, 90, 75);

	/// <summary>
	/// Frozen brushes are immutable, so one instance can be shared by every badge, bar and ring.
	/// </summary>
	private static readonly Brush AccentBrush = Frozen(AccentColor);
	private static readonly Brush OffBrush = Frozen(OffColor);

	public const int WaveBars = 3;
	public const int WaveCycleMs = 900;
	public const int PulseCycleMs = 1500;
	public const double PulseMaxScale = 1.28;
	public const double BarWidth = 3;
	public const double BarGap = 2;
	public const double BarMin = 4;
	public const double BarMax = 12;

	internal static Brush Accent => AccentBrush;

	internal static Brush Off => OffBrush;

	public static MicSpeakingBadge CreateBadge()
	{
		return new MicSpeakingBadge();
	}

	public static void SetPulse(Button button, bool speaking)
	{
		// GetValue creates the state only the first time a button is seen, and the weak table does
		// not keep the button alive.
		PulseState state = PulseStates.GetValue(button, static b => new PulseState(b));
		state.SetDesired(speaking);
	}

	private static SolidColorBrush Frozen(Color color)
	{
		var brush = new SolidColorBrush(color);
		brush.Freeze();
		return brush;
	}

	private static readonly ConditionalWeakTable<Button, PulseState> PulseStates = new();

	/// <summary>
	/// Drives the pulse ring of one button. An adorner hosts the Ellipse and
	/// Storyboard so the ring can be started and stopped cleanly.
	/// </summary>
	private sealed class PulseState
	{
		private readonly Button _button;
		private SpeakingPulseAdorner? _adorner;
		private bool _desired;
		private bool _loadedHook;

		public PulseState(Button button)
		{
			_button = button;
		}

		public void SetDesired(bool on)
		{
			_desired = on;
			bool applied = Apply();
			// Before the button is in a visual tree there is no adorner layer, so one Loaded
			// handler is hooked; it applies whatever was last requested, and _loadedHook keeps it
			// from being added twice.
			if (!applied && !_loadedHook)
			{
				_loadedHook = true;
				_button.Loaded += (_, _) => Apply();
			}
		}

		bool Apply()
		{
			if (_desired)
			{
				// A ring is already showing, so a repeated on request does nothing.
				if (_adorner != null) return true;
				AdornerLayer? layer = AdornerLayer.GetAdornerLayer(_button);
				if (layer == null) return false;
				var adorner = new SpeakingPulseAdorner(_button);
				layer.Add(adorner);
				adorner.Start();
				_adorner = adorner;
				return true;
			}
			if (_adorner is var existing and not null)
			{
				existing.Stop();
				AdornerLayer.GetAdornerLayer(_button)?.Remove(existing);
				_adorner = null;
			}
			return true;
		}
	}

	private sealed class SpeakingPulseAdorner : Adorner
	{
		private readonly Ellipse _ring;
		private readonly Storyboard _storyboard;

		public SpeakingPulseAdorner(UIElement adorned) : base(adorned)
		{
			// Hit testing is off so the ring never takes clicks from the button.
			IsHitTestVisible = false;
			_ring = new Ellipse
			{
				Stroke = AccentBrush,
				StrokeThickness = 2,
				Fill = Brushes.Transparent,
				IsHitTestVisible = false,
				Opacity = 0,
				RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = new ScaleTransform(1, 1),
			};
			// Together with the VisualChildrenCount and GetVisualChild overrides, this is what
			// makes the ring render.
			AddVisualChild(_ring);
			AddLogicalChild(_ring);
			TimeSpan duration = TimeSpan.FromMilliseconds(PulseCycleMs);
			var storyboard = new Storyboard
			{
				RepeatBehavior = RepeatBehavior.Forever,
			};
			// Each cycle the ring grows from 1 to 1.28 times its size about its centre while
			// fading from 0.75 to 0 opacity.
			Add(storyboard, "RenderTransform.ScaleX", 1.0, PulseMaxScale, duration);
			Add(storyboard, "RenderTransform.ScaleY", 1.0, PulseMaxScale, duration);
			Add(storyboard, OpacityProperty, 0.75, 0.0, duration);
			_storyboard = storyboard;
		}

		void Add(Storyboard sb, string path, double from, double to, TimeSpan duration)
		{
			var animation = new DoubleAnimation(from, to, duration);
			Storyboard.SetTarget(animation, _ring);
			Storyboard.SetTargetProperty(animation, new PropertyPath(path));
			sb.Children.Add(animation);
		}

		void Add(Storyboard sb, DependencyProperty property, double from, double to, TimeSpan duration)
		{
			var animation = new DoubleAnimation(from, to, duration);
			Storyboard.SetTarget(animation, _ring);
			Storyboard.SetTargetProperty(animation, new PropertyPath(property));
			sb.Children.Add(animation);
		}

		public void Start()
		{
			// A controllable begin is needed for the later Stop on the same ring to take effect.
			_storyboard.Begin(_ring, isControllable: true);
		}

		public void Stop()
		{
			_storyboard.Stop(_ring);
			_ring.Opacity = 0;
		}

		protected override int VisualChildrenCount => 1;

		protected override Visual GetVisualChild(int index)
		{
			return _ring;
		}

		double Diameter()
		{
			return Math.Max(8, IconChrome.GetCircleSize(AdornedElement));
		}

		protected override Size MeasureOverride(Size constraint)
		{
			double d = Diameter();
			_ring.Measure(new Size(d, d));
			return AdornedElement.RenderSize;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			double d = Diameter();
			// The diameter is never below 8, and the ring is centred on the button: a 40 by 32
			// button with d 24 gets the rect 8, 4, 24, 24.
			_ring.Arrange(new Rect((finalSize.Width - d) / 2.0, (finalSize.Height - d) / 2.0, d, d));
			return finalSize;
		}
	}
}
