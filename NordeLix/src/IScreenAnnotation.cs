/*
 * Declares the annotation overlay contract: start it with a config, place the element from
 * CreateOverlayView over the shared screen, then drive tools, colors, edit history, saving and
 * remote-edit permission until Stop.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace NordeLix;

public interface IScreenAnnotation
{
    Action<string>? Mirror { get; set; }

    IScreenAnnotationDelegate? Delegate { get; set; }

    void Start(ScreenAnnotationConfig config);
    void Stop();

    FrameworkElement CreateOverlayView();

    void SetTool(AnnotationTool tool);
    void SetColor(Color color);
    void SetStrokeWidth(double widthFraction);

    void Undo();
    void Redo();
    void Clear();

    void Save();
    void DeleteSelected();

    void SetAllowRemoteEdit(bool enabled);

    /// <summary>
    /// Tells the overlay the current pixel size of the shared video.
    /// </summary>
    void OnVideoSizeChanged(int width, int height);

    /// <summary>
    /// Called when a server-issued instruction arrives.
    /// </summary>
    Action<string>? OnServerCommand { get; set; }
}
