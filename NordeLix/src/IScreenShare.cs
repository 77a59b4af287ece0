/*
 * Declares the screen-sharing contract: start and stop with a config, expose a view of the remote
 * screen, and accept a local preview element.
 */
using System.Windows;

namespace NordeLix;

public interface IScreenShare
{
    IScreenShareDelegate? Delegate { get; set; }
    void Start(ScreenShareConfig config);
    void Stop();

    /// <summary>
    /// Creates the WPF element that displays the remote screen.
    /// </summary>
    FrameworkElement CreateReceiveView();

    /// <summary>Sets the element used as the local preview.</summary>
    void SetLocalPreview(FrameworkElement view);
}
