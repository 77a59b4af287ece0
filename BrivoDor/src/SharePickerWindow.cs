/*
 * The app's own share picker: lists the shareable displays and windows and returns the chosen one
 * as a ShareTarget, with its capture item made straight from the handle.
 */
using System.Windows;
using System.Windows.Controls;
using Windows.Graphics.Capture;
using NordeLix;
using static BrivoDor.ScreenShare.ScreenShareDiag;

namespace BrivoDor;

public sealed class SharePickerWindow : Window
{
    /// <summary>
    /// A share source. Both ids zero marks a system-picker choice that could not be matched; the
    /// caller refuses it rather than widening to a whole screen.
    /// </summary>
    public sealed record ShareTarget(string Title, nint WindowId, nint DisplayId, string WindowTitle,
        GraphicsCaptureItem? Item, bool IsWindowShare)
    {
        public string MediaName => WindowTitle.Length > 0 ? WindowTitle : Title;
    }

    private readonly ListBox _list = new() { Height = 320 };

    public ShareTarget? Result { get; private set; }

    public SharePickerWindow()
    {
        Title = "选择要共享的内容";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        foreach (var source in ScreenShareDiagBridge.EnumerateShareSources())
            _list.Items.Add(new ListBoxItem { Content = (source.IsWindowShare ? "窗口 · " : "") + source.Title, Tag = source });
        var share = new Button { Content = "共享", MinWidth = 80, Margin = new Thickness(0, 12, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", MinWidth = 80, Margin = new Thickness(0, 12, 0, 0), IsCancel = true };
        share.Click += (_, _) => Confirm();
        _list.MouseDoubleClick += (_, _) => Confirm();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(share);
        buttons.Children.Add(cancel);
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(_list);
        root.Children.Add(buttons);
        Content = root;
    }

    private void Confirm()
    {
        if (_list.SelectedItem is not ListBoxItem { Tag: ShareTarget target }) return;
        try
        {
            var item = target.IsWindowShare
                ? Win32ScreenCapture.CreateItemForWindow(target.WindowId)
                : Win32ScreenCapture.CreateItemForMonitor(target.DisplayId);
            Result = target with { Item = item };
            DialogResult = true;
        }
        catch (Exception ex)
        {
            NordeLixLog.D("share picker: 创建捕获项失败 " + ex.Message);
            MessageBox.Show(this, "无法共享所选内容,请重新选择。", Title);
        }
    }
}
