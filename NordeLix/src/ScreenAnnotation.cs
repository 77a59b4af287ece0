/*
 * Describes a screen-annotation session. The config names the room, this client and its transport.
 * The delegate receives connection, remote-event, permission and object-count callbacks, all
 * defaulting to no-ops. The objects model pen strokes, shapes and text in fractions of the canvas,
 * so one drawing maps onto any canvas size.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;

namespace NordeLix;

/// <summary>
/// 批注服务配置:房间、客户端标识与传输层;会话/房间令牌可后续填入。
/// </summary>
public sealed class ScreenAnnotationConfig
{
    /// <summary>
    /// Room, client and transport are fixed at construction, while the session id, room token and
    /// annotator flag stay settable afterwards.
    /// </summary>
    public string RoomId { get; init; }
    public string ClientId { get; init; }
    public IScreenAnnotationTransport Transport { get; init; }
    public string? SessionId { get; set; }
    public string? RoomToken { get; set; }
    public bool IsAnnotator { get; set; } = true;

    public ScreenAnnotationConfig(string roomId, string clientId, IScreenAnnotationTransport transport)
    {
        RoomId = roomId;
        ClientId = clientId;
        Transport = transport;
    }
}

/// <summary>
/// 教师↔学生批注服务回调(对等 macOS ScreenAnnotation.swift)。所有成员 default-empty,实现方按需 override。
/// </summary>
public interface IScreenAnnotationDelegate
{
    void DidConnect(IScreenAnnotation annotation, string roomId) { }
    void DidDisconnect(IScreenAnnotation annotation, NordeLixError reason) { }
    void DidError(IScreenAnnotation annotation, NordeLixError error) { }
    void DidReceiveRemoteEvent(IScreenAnnotation annotation, string op) { }
    void OnEditPermissionChanged(IScreenAnnotation annotation, bool allowed) { }
    void ObjectCountDidChange(IScreenAnnotation annotation, int count) { }
}

// MARK: 批注对象(归一化坐标 0~1)
public abstract class AnnotationObject
{
    /// <summary>
    /// Id defaults to empty; nothing shown here assigns a unique value.
    /// </summary>
    public string Id { get; set; } = "";
    public Color Color { get; set; } = Colors.Red;
    public double Width { get; set; } = 0.01;   // 归一化线宽(相对画布宽)
    protected AnnotationObject() { }
}

public sealed class PenObject : AnnotationObject
{
    /// <summary>
    /// Points is get-only, so a stroke grows by adding to the list rather than replacing it.
    /// </summary>
    public List<Point> Points { get; } = new();
    public PenObject() { }
}

public sealed class ShapeObject : AnnotationObject
{
    /// <summary>
    /// X1,Y1 and X2,Y2 are two normalized points that place the shape named by Kind.
    /// </summary>
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
    public string Kind { get; set; } = "rect";   // rect | ellipse | arrow | line
    public ShapeObject() { }
}

public sealed class TextObject : AnnotationObject
{
    /// <summary>
    /// X and Y are a normalized anchor; text size scales with canvas height, whereas stroke width
    /// scales with canvas width.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public string Text { get; set; } = "";
    public double Size { get; set; } = 0.04;   // 归一化字号(相对画布高)
    public TextObject() { }
}
