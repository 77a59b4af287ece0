/*
 * The classroom's settings panel: sound source, speaker and virtual background. Populate fills it
 * with the devices enumerated at each opening; a pick raises the matching event with id and name,
 * and the owner reports the outcome through ShowStatus. Closing only asks the owner (CloseRequested).
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NordeLix;

namespace BrivoDor;

public sealed class SettingsWindow : Window
{
    private readonly ComboBox _recording = new() { Margin = new Thickness(0, 4, 0, 12) };
    private readonly ComboBox _playback = new() { Margin = new Thickness(0, 4, 0, 12) };
    private readonly ComboBox _virtualBg = new() { Margin = new Thickness(0, 4, 0, 12) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
    private bool _populating;

    public event Action<string, string>? RecordingPicked;
    public event Action<string, string>? PlaybackPicked;
    public event Action<string, string>? VirtualBgPicked;
    public event Action? CloseRequested;

    public SettingsWindow()
    {
        Title = "设置";
        Width = 360;
        Height = 340;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(new TextBlock { Text = "声音来源" });
        root.Children.Add(_recording);
        root.Children.Add(new TextBlock { Text = "外放声音" });
        root.Children.Add(_playback);
        root.Children.Add(new TextBlock { Text = "虚拟背景" });
        root.Children.Add(_virtualBg);
        root.Children.Add(_status);
        Content = root;
        foreach (var (id, label) in VirtualBackgroundPrefs.Presets)
            _virtualBg.Items.Add(new ComboBoxItem { Content = label, Tag = id });
        _recording.SelectionChanged += (_, _) => Raise(_recording, RecordingPicked);
        _playback.SelectionChanged += (_, _) => Raise(_playback, PlaybackPicked);
        _virtualBg.SelectionChanged += (_, _) => Raise(_virtualBg, VirtualBgPicked);
    }

    /// <summary>Refills the lists and selects the current choices; the device lists are disabled when enumeration is unsupported.</summary>
    public void Populate(IReadOnlyList<Device> microphones, IReadOnlyList<Device> speakers,
        string? recordingId, string? playbackId, string virtualBg, bool inputSupported)
    {
        _populating = true;
        Fill(_recording, microphones, recordingId);
        Fill(_playback, speakers, playbackId);
        _recording.IsEnabled = _playback.IsEnabled = inputSupported;
        _virtualBg.SelectedItem = _virtualBg.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == VirtualBackgroundPrefs.Normalize(virtualBg));
        _status.Text = inputSupported ? "" : "当前环境不支持切换设备";
        _populating = false;
    }

    public void ShowStatus(string text, bool error)
    {
        _status.Text = text;
        _status.Foreground = error ? System.Windows.Media.Brushes.IndianRed : System.Windows.Media.Brushes.Gray;
    }

    private static void Fill(ComboBox box, IReadOnlyList<Device> devices, string? selectedId)
    {
        box.Items.Clear();
        foreach (var d in devices)
        {
            var item = new ComboBoxItem { Content = d.DeviceName, Tag = d.DeviceId };
            box.Items.Add(item);
            if (d.DeviceId == selectedId) box.SelectedItem = item;
        }
    }

    private void Raise(ComboBox box, Action<string, string>? picked)
    {
        if (_populating || box.SelectedItem is not ComboBoxItem { Tag: string id } item) return;
        picked?.Invoke(id, item.Content as string ?? id);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (Dispatcher.HasShutdownStarted) return;
        e.Cancel = true;
        CloseRequested?.Invoke();
    }
}
