/*
 * Pure math for zooming and panning the shared-screen video locally. The state is a zoom in [1, 5]
 * and a pan in client pixels measured from the client centre. ZoomAt and DoubleClickToggles
 * produce new zoom values, ClampPan keeps the pan inside the area the scaled picture can cover,
 * and SourceRect turns a zoom and pan into the rectangle of source pixels to show. RunSelfCheck
 * runs these functions on fixed inputs and logs each result.
 */
using System;
using NordeLix;

namespace BrivoDor;

public enum VideoPointerKind
{
    Wheel,
    LeftDown,
    Move,
    LeftUp,
}

/// <summary>视频区的一次指针事件(客户区坐标).</summary>
public readonly struct VideoPointerEvent
{
    public VideoPointerKind Kind { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public int WheelDelta { get; init; }
    public bool Control { get; init; }
    public bool Shift { get; init; }
    public bool DoubleClick { get; init; }
    public bool LeftButton { get; init; }
    public int ClientWidth { get; init; }
    public int ClientHeight { get; init; }
}

/// <summary>
/// 投屏放大的本地视图状态: 倍率与平移(客户区像素, 以客户区中心为原点)。
/// </summary>
public readonly record struct ShareZoomState(double Zoom, double PanX, double PanY);

public static class ShareZoomLogic
{
    /// <summary>
    /// Every function clamps incoming zooms to this range before using them.
    /// </summary>
    public const double MinZoom = 1.0;
    public const double MaxZoom = 5.0;
    /// <summary>缩放倍率比较容差。</summary>
    public const double ZoomEpsilon = 0.001;
    /// <summary>双击判定最大间隔(ms)与最大位移(px)。</summary>
    public const long DoubleClickMs = 400;
    /// <summary>
    /// Applied to each axis separately, so the movement allowed is a 6 px square, not a circle.
    /// </summary>
    public const double DoubleClickPx = 6;

    /// <summary>
    /// NaN and infinities fall back to 1x, as do 0 and negatives through the clamp.
    /// </summary>
    public static double ClampZoom(double zoom)
        => double.IsFinite(zoom) ? Math.Clamp(zoom, MinZoom, MaxZoom) : MinZoom;

    /// <summary>
    /// 平移夹紧: 每轴 pan ∈ [-size·(z−1)/2, size·(z−1)/2];
    /// 1.0x 时强制归零; 非有限值归零。
    /// </summary>
    public static (double PanX, double PanY) ClampPan(double zoom, double width, double height, double panX, double panY)
    {
        double z = ClampZoom(zoom);
        // Within 0.001 of 1x the picture exactly fills the client area, so there is nothing to
        // pan.
        if (z <= 1.0 + ZoomEpsilon)
            return (0, 0);
        // A zero, negative or non-finite size gives a limit of 0, so the pan collapses to 0 on
        // that axis.
        double w = double.IsFinite(width) && width > 0 ? width : 0;
        double h = double.IsFinite(height) && height > 0 ? height : 0;
        // The scaled picture overflows by size·(z−1), half on each side; width 1000 at 2x allows
        // ±500 and at 5x ±2000.
        double limX = w * (z - 1.0) / 2.0;
        double limY = h * (z - 1.0) / 2.0;
        return (double.IsFinite(panX) ? Math.Clamp(panX, -limX, limX) : 0,
                double.IsFinite(panY) ? Math.Clamp(panY, -limY, limY) : 0);
    }

    /// <summary>
    /// 以光标为锚点缩放: factor > 1 放大 / < 1 缩小。缩放后重新夹紧平移;
    /// 缩回 1.0x 时 pan 归零; factor 无效或倍率夹紧后不变时返回夹紧后的原状态。
    /// 光标坐标同客户区坐标系(原点左上), 非有限值按客户区中心处理。
    /// </summary>
    public static ShareZoomState ZoomAt(double oldZoom, double panX, double panY,
                                        double cursorX, double cursorY,
                                        double width, double height, double factor)
    {
        double z0 = ClampZoom(oldZoom);
        var clamped = ClampPan(z0, width, height, panX, panY);
        // Even when nothing changes, the returned pan is the clamped one, not the raw input.
        if (!double.IsFinite(factor) || factor <= 0)
            return new ShareZoomState(z0, clamped.PanX, clamped.PanY);
        double z1 = ClampZoom(z0 * factor);
        // Reached when the zoom is already at a limit, e.g. 5x with factor 10 still clamps to 5.
        if (Math.Abs(z1 - z0) <= 1e-9)   // 倍率没变
            return new ShareZoomState(z0, clamped.PanX, clamped.PanY);
        double w = double.IsFinite(width) && width > 0 ? width : 0;
        double h = double.IsFinite(height) && height > 0 ? height : 0;
        // Converts the cursor to the centre-origin system used by the pan.
        double cx = (double.IsFinite(cursorX) ? cursorX : w / 2) - w / 2;
        double cy = (double.IsFinite(cursorY) ? cursorY : h / 2) - h / 2;
        double ratio = z1 / z0;
        // Keeps the content point under the cursor fixed: with cursor 600 in width 1000 at 1x→2x,
        // cx=100 and newPan = 100 − (100−0)·2 = −100.
        double newPanX = cx - (cx - clamped.PanX) * ratio;
        double newPanY = cy - (cy - clamped.PanY) * ratio;
        // Clamped again because anchoring near an edge can push past the limits; a zoom back to 1x
        // zeroes the pan here.
        var final = ClampPan(z1, w, h, newPanX, newPanY);
        return new ShareZoomState(z1, final.PanX, final.PanY);
    }

    /// <summary>
    /// 双击切换: clickCount ≥ 2 直接算双击; 否则按两次点击的间隔与位移判定。
    /// 双击时已放大则缩回 1x, 否则放大到 2x; 不是双击则倍率不变。
    /// </summary>
    public static double DoubleClickToggles(double oldZoom, int clickCount, long nowMs, long lastMs,
                                            double x, double y, double lastX, double lastY)
    {
        double z = ClampZoom(oldZoom);
        // A platform click count of 2 or more counts as a double click on its own; otherwise it
        // needs at most 400 ms and at most 6 px on each axis, and a lastMs later than nowMs never
        // qualifies.
        bool isDouble = clickCount >= 2
                        || (nowMs >= lastMs
                            && nowMs - lastMs <= DoubleClickMs
                            && Math.Abs(x - lastX) <= DoubleClickPx
                            && Math.Abs(y - lastY) <= DoubleClickPx);
        if (!isDouble) return z;
        // Any zoom above 1.001 returns to 1x; 1x goes to 2x.
        return z > 1.0 + ZoomEpsilon ? MinZoom : Math.Min(2.0, MaxZoom);
    }

    /// <summary>
    /// 出屏源矩形: 尺寸 = 源尺寸 / zoom, 左上角
    /// x = srcW/2 − (cw/2 + panX)·srcW/(zoom·cw), y 同理,
    /// 四舍五入到整数像素并夹紧在源图内。zoom 内部夹到 [MinZoom, MaxZoom];
    /// srcW/srcH &lt;= 0 或客户区尺寸非法时返回 (0, 0, max(0,srcW), max(0,srcH))。
    /// </summary>
    public static (int X, int Y, int Width, int Height) SourceRect(
        double zoom, double panX, double panY,
        int srcW, int srcH, double clientW, double clientH)
    {
        // Invalid sizes give the whole source, with a negative dimension reported as 0.
        if (srcW <= 0 || srcH <= 0 || clientW <= 0 || clientH <= 0)
            return (0, 0, Math.Max(0, srcW), Math.Max(0, srcH));
        double z = ClampZoom(zoom);
        if (z <= 1.0 + ZoomEpsilon)
            return (0, 0, srcW, srcH);

        // Shows 1/zoom of the source, at least 1 px per side.
        int outW = Math.Max(1, (int)Math.Round(srcW / z));
        int outH = Math.Max(1, (int)Math.Round(srcH / z));
        var pan = ClampPan(z, clientW, clientH, panX, panY);
        // Maps the client's top-left through the pan into source pixels: with source 1920×1080,
        // client 800×450, 2x and pan 0, x = 960 − 400·1920/1600 = 480; pan 400 (the limit) gives
        // 0.
        double x = srcW / 2.0 - ((clientW / 2.0 + pan.PanX) * srcW / (z * clientW));
        double y = srcH / 2.0 - ((clientH / 2.0 + pan.PanY) * srcH / (z * clientH));
        // Math.Round rounds halves to even, so 112.5 becomes 112 in the 800×450 case; the clamp
        // keeps the rectangle inside the source.
        int ox = Math.Clamp((int)Math.Round(x), 0, srcW - outW);
        int oy = Math.Clamp((int)Math.Round(y), 0, srcH - outH);
        return (ox, oy, outW, outH);
    }

    /// <summary>
    /// 自检: 缩放/平移/双击/源矩形的边界。逐项输出 "share-zoom self-check" 日志,
    /// 全部通过返回 0, 否则返回 1。
    /// </summary>
    public static int RunSelfCheck()
    {
        int failures = 0, total = 0;
        // Counts every check and logs each pass or failure, adding detail only when a failure
        // supplies it.
        void Check(string name, bool ok, string? detail = null)
        {
            total++;
            if (!ok) { failures++; NordeLixLog.D($"share-zoom self-check FAIL: {name}" + (detail is null ? "" : " — " + detail)); return; }
            NordeLixLog.D($"share-zoom self-check OK: {name}");
        }

        Check("ClampZoom(0)=1", Near(ClampZoom(0), 1));
        Check("ClampZoom(-2)=1", Near(ClampZoom(-2), 1));
        Check("ClampZoom(99)=5", Near(ClampZoom(99), 5));
        Check("ClampZoom(NaN)=1", Near(ClampZoom(double.NaN), 1));
        Check("ClampZoom(2.5) 原样", Near(ClampZoom(2.5), 2.5));

        // 平移夹紧
        var p0 = ClampPan(1.0, 1000, 600, 120, -80);
        Check("1x 平移归零", Near(p0.PanX, 0) && Near(p0.PanY, 0));
        var p1 = ClampPan(2.0, 1000, 600, 9999, -9999);
        Check("2x 平移夹紧 (500,-300)", Near(p1.PanX, 500) && Near(p1.PanY, -300));
        var p2 = ClampPan(5.0, 1000, 600, -9999, 9999);
        Check("5x 平移夹紧 (-2000,1200)", Near(p2.PanX, -2000) && Near(p2.PanY, 1200));
        var p3 = ClampPan(2.0, 1000, 600, double.NaN, double.PositiveInfinity);
        Check("NaN 平移归零", Near(p3.PanX, 0) && Near(p3.PanY, 0));

        // 放大逻辑
        var z1 = ZoomAt(1.0, 0, 0, 600, 300, 1000, 600, 2.0);
        Check("1x→2x zoom=2", Near(z1.Zoom, 2));
        Check("1x→2x 锚点 pan=(-100,0)", Near(z1.PanX, -100) && Near(z1.PanY, 0));
        // 光标处源坐标不变: 放大后由光标反推的源 x 仍是 600
        double sx = 600;
        // Inverse mapping, source x = w/2 + (cx − pan)/zoom = 500 + (100 + 100)/2 = 600, the same
        // point as before zooming.
        double back = 500 + (100 - z1.PanX) / z1.Zoom;
        Check("锚点处源坐标不变", Near(sx, back));
        var z2 = ZoomAt(5.0, -2000, 1200, 900, 100, 1000, 600, 10.0);   // factor 过大 → 上限夹紧, pan 被夹死
        Check("5x 上限不变", Near(z2.Zoom, 5));
        Check("5x 上限平移夹紧", Near(z2.PanX, -2000) && Near(z2.PanY, 1200));
        var z3 = ZoomAt(2.0, -100, 0, 600, 300, 1000, 600, 0.1);
        Check("缩回 1x", Near(z3.Zoom, 1));
        Check("缩回 1x 平移归零", Near(z3.PanX, 0) && Near(z3.PanY, 0));
        var z4 = ZoomAt(2.0, -100, 50, 600, 300, 1000, 600, double.NaN);
        Check("NaN factor 不变", Near(z4.Zoom, 2) && Near(z4.PanX, -100) && Near(z4.PanY, 50));
        // With a zero client size the limits are 0, so the zoom still goes 2→4 but the pan is
        // forced to 0.
        var z5 = ZoomAt(2.0, 100, 50, 600, 300, 0, 0, 2.0);            // 0 尺寸不崩
        Check("0 尺寸不崩", Near(z5.Zoom, 4) && Near(z5.PanX, 0) && Near(z5.PanY, 0));

        // 双击: 单击不能触发切换
        Check("单击不切换", Near(DoubleClickToggles(1.0, 1, 1000, -1, 10, 10, 10, 10), 1.0));
        Check("双击 1x→2x", Near(DoubleClickToggles(1.0, 1, 1000, 900, 10, 10, 11, 11), 2.0));
        Check("双击 2x→1x", Near(DoubleClickToggles(2.0, 1, 1000, 900, 10, 10, 11, 11), 1.0));
        Check("双击 3x→1x", Near(DoubleClickToggles(3.0, 1, 1000, 900, 10, 10, 11, 11), 1.0));
        Check("超时不算双击", Near(DoubleClickToggles(1.0, 1, 2000, 900, 10, 10, 10, 10), 1.0));
        Check("位移过大不算双击", Near(DoubleClickToggles(1.0, 1, 1000, 900, 30, 10, 10, 10), 1.0));
        Check("clickCount=2 强制双击", Near(DoubleClickToggles(1.0, 2, 9999, 0, 999, 999, 0, 0), 2.0)); // 超时且位移过大仍算双击

        // 源矩形
        var r1 = SourceRect(1.0, 0, 0, 1920, 1080, 800, 450);
        Check("1x 源矩形 = 全图", r1 == (0, 0, 1920, 1080));
        var r2 = SourceRect(2.0, 0, 0, 1920, 1080, 800, 450);   // 中心 (960,540) 向两侧扩
        Check("2x 居中源矩形", r2 == (480, 270, 960, 540), r2.ToString());
        var r3 = SourceRect(2.0, 400, 0, 1920, 1080, 800, 450); // pan 到上限 → x 到 0
        Check("2x 向右拖到边界 srcX=0", r3 == (0, 270, 960, 540), r3.ToString());
        var r4 = SourceRect(2.0, 0, -225, 1920, 1080, 800, 450); // 向下拖到边界 y=540
        Check("2x 向下拖到边界 srcY=540", r4 == (480, 540, 960, 540), r4.ToString());
        var r5 = SourceRect(2.0, 0, 0, 800, 450, 800, 450);     // 源=客户区尺寸
        Check("源=客户区尺寸时仍居中", r5 == (200, 112, 400, 225), r5.ToString());
        var r6 = SourceRect(2.0, 0, 0, 0, 1080, 800, 450);      // 源尺寸非法
        Check("0 源尺寸不崩", r6 == (0, 0, 0, 1080), r6.ToString());

        NordeLixLog.D($"share-zoom self-check: {total - failures}/{total} passed");
        // Returns 1 if even one check failed.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Absolute tolerance of 1e-6, suited to the small values compared here.
    /// </summary>
    internal static bool Near(double a, double b, double eps = 1e-6) => Math.Abs(a - b) <= eps;
}
