/*
 * Extension methods that give an annotation's reference X and Y according to its runtime type. A
 * pen with no points, or any other type, yields 0.
 */
namespace NordeLix;

/// <summary>
/// 标注对象的几何辅助:取对象左上角(图形取两端点较小值,文字取锚点,笔迹取首点)。
/// </summary>
internal static class AnnotationObjectGeometry
{
    /// <summary>
    /// A shape from (50,10) to (20,40) gives X1 20 and Y1 10, the minimum taken separately on each
    /// axis.
    /// </summary>
    public static double X1(this AnnotationObject o) => o switch
    {
        ShapeObject shape => System.Math.Min(shape.X1, shape.X2),
        TextObject text => text.X,
        PenObject pen when pen.Points.Count > 0 => pen.Points[0].X,
        _ => 0d
    };

    public static double Y1(this AnnotationObject o) => o switch
    {
        ShapeObject shape => System.Math.Min(shape.Y1, shape.Y2),
        TextObject text => text.Y,
        PenObject pen when pen.Points.Count > 0 => pen.Points[0].Y,
        _ => 0d
    };
}
