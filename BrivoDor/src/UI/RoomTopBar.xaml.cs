/*
 * The Mode property chooses which of the two layouts is visible, and in classroom mode
 * lower-priority labels hide as the bar's width shrinks. Button clicks are forwarded as plain
 * events for the host to handle.
 */
using System.Windows;
using System.Windows.Controls;

namespace BrivoDor.UI;

public partial class RoomTopBar : UserControl
{
	RoomShellMode _mode = RoomShellMode.Meeting;

	public event Action? FullscreenRequested;
	public event Action? SettingsRequested;
	public event Action? MoreRequested;
	public event Action? ResetShareZoomRequested;

	public RoomTopBar()
	{
		InitializeComponent();
		// ApplyMode runs in the constructor and again on Loaded, when ActualWidth is known,
		// because the narrow layout depends on it.
		Loaded += (_, _) => ApplyMode();
		ApplyMode();
		SizeChanged += (_, _) => ApplyNarrowLayout();
	}

	public RoomShellMode Mode
	{
		get => _mode;
		set
		{
			_mode = value;
			ApplyMode();
		}
	}

	public bool IsClassroom => _mode == RoomShellMode.Classroom;

	public TextBlock StatusLabelControl => StatusLabel;

	public string BrandIcon
	{
		get => ClassBrandGlyph.Icon;
		set => ClassBrandGlyph.Icon = value;
	}

	void ApplyMode()
	{
		bool classroom = _mode == RoomShellMode.Classroom;
		MeetingLayout.Visibility = classroom ? Visibility.Collapsed : Visibility.Visible;
		ClassLayout.Visibility = classroom ? Visibility.Visible : Visibility.Collapsed;
		if (classroom)
		{
			ApplyNarrowLayout();
		}
	}

	void ApplyNarrowLayout()
	{
		// The meeting layout has no width rules.
		if (_mode != RoomShellMode.Classroom) return;
		double width = ActualWidth;
		// Labels drop out as width falls: countdown below 860, participant label and suffix below
		// 780, status below 720, network below 680; at width 750 the countdown and participant
		// label and suffix hide while status and network stay.
		ClassCountdownLabel.Visibility = width >= 860 && !string.IsNullOrEmpty(ClassCountdownLabel.Text)
			? Visibility.Visible : Visibility.Collapsed;
		OnlineParticipantsLabel.Visibility = width >= 780 ? Visibility.Visible : Visibility.Collapsed;
		OnlineParticipantsSuffix.Visibility = width >= 780 ? Visibility.Visible : Visibility.Collapsed;
		StatusLabel.Visibility = width >= 720 ? Visibility.Visible : Visibility.Collapsed;
		NetworkLabel.Visibility = width >= 680 ? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>Shows the next-class countdown segment (empty string hides it).</summary>
	public void SetCountdown(string text)
	{
		ClassCountdownLabel.Text = text;
		// The same 860 rule applies here, so a countdown set on a narrow bar stays hidden until a
		// resize shows it.
		bool visible = !string.IsNullOrEmpty(text) && ActualWidth >= 860;
		ClassCountdownLabel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
	}

	void OnFullscreenClick(object sender, System.Windows.RoutedEventArgs e) => FullscreenRequested?.Invoke();

	void OnSettingsClick(object sender, System.Windows.RoutedEventArgs e) => SettingsRequested?.Invoke();

	void OnMoreClick(object sender, System.Windows.RoutedEventArgs e) => MoreRequested?.Invoke();

	void OnResetShareZoomClick(object sender, System.Windows.RoutedEventArgs e) => ResetShareZoomRequested?.Invoke();
}
