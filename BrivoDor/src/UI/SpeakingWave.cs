/*
 * Shows three small accent bars that bounce in a staggered loop while a participant speaks and
 * rest at minimum height otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BrivoDor.UI;

public sealed class SpeakingWave : StackPanel
{
	bool _running;
	readonly Rectangle[] _bars = new Rectangle[3];

	public SpeakingWave()
	{
		Orientation = Orientation.Horizontal;
		Width = 13;
		Height = 12;
		for (int i = 0; i < _bars.Length; i++)
		{
			// Bars are bottom-aligned so they grow upward; three 3-wide bars with two 2-wide gaps
			// fill the 13 width.
			var bar = new Rectangle
			{
				Width = 3,
				Height = 4,
				Fill = SpeakingIndicator.Accent,
				RadiusX = 1.5,
				RadiusY = 1.5,
				VerticalAlignment = VerticalAlignment.Bottom,
				Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0),
			};
			_bars[i] = bar;
			Children.Add(bar);
		}
	}

	public void SetRunning(bool running)
	{
		// Repeated calls with the same value are ignored, so running animations are not restarted.
		if (_running == running) return;
		_running = running;
		for (int i = 0; i < _bars.Length; i++)
		{
			Rectangle bar = _bars[i];
			if (running)
			{
				var animation = new DoubleAnimationUsingKeyFrames
				{
					Duration = new Duration(TimeSpan.FromMilliseconds(SpeakingIndicator.WaveCycleMs)),
					RepeatBehavior = RepeatBehavior.Forever,
					BeginTime = TimeSpan.FromMilliseconds(-300.0 * i),
				};
				animation.KeyFrames.Add(new LinearDoubleKeyFrame(SpeakingIndicator.BarMin, KeyTime.FromTimeSpan(TimeSpan.Zero)));
				animation.KeyFrames.Add(new LinearDoubleKeyFrame(SpeakingIndicator.BarMax, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(450))));
				animation.KeyFrames.Add(new LinearDoubleKeyFrame(SpeakingIndicator.BarMin, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
				bar.BeginAnimation(FrameworkElement.HeightProperty, animation);
			}
			else
			{
				// Passing null removes the animation so the local height of 4 takes effect again.
				bar.BeginAnimation(FrameworkElement.HeightProperty, null);
				bar.Height = SpeakingIndicator.BarMin;
			}
		}
	}
}
