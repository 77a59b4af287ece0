/*
 * Shows one participant's microphone state, switching between a static mic icon and the animated
 * SpeakingWave in the same 13 by 12 cell.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoDor.UI;

public sealed class MicSpeakingBadge : Grid
{
	readonly InClassIcon _icon;
	readonly SpeakingWave _wave;

	public MicSpeakingBadge()
	{
		Width = 13;
		Height = 12;
		VerticalAlignment = VerticalAlignment.Center;
		Visibility = Visibility.Collapsed;
		_icon = new InClassIcon
		{
			Icon = "mic",
			Width = 11,
			Height = 11,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
		};
		_wave = new SpeakingWave
		{
			Visibility = Visibility.Collapsed,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
		};
		Children.Add(_icon);
		Children.Add(_wave);
	}

	public void Set(bool? micOn, bool speaking)
	{
		// Null means the mic state is unknown, so the whole badge hides and the wave animation
		// stops.
		if (!micOn.HasValue)
		{
			Visibility = Visibility.Collapsed;
			_wave.SetRunning(false);
			return;
		}
		Visibility = Visibility.Visible;
		if (micOn.Value && speaking)
		{
			_icon.Visibility = Visibility.Collapsed;
			_wave.Visibility = Visibility.Visible;
			_wave.SetRunning(true);
		}
		else
		{
			// The wave is stopped before it is hidden; muted shows mic-off in the off colour, and
			// mic on but silent shows mic in the accent colour.
			_wave.SetRunning(false);
			_wave.Visibility = Visibility.Collapsed;
			_icon.Visibility = Visibility.Visible;
			_icon.Icon = micOn.Value ? "mic" : "mic-off";
			_icon.Foreground = micOn.Value ? SpeakingIndicator.Accent : SpeakingIndicator.Off;
		}
	}
}
