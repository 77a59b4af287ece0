/*
 * Computes picture-in-picture window sizes and positions from numbers alone. Compact chooses
 * between a right-hand column and a bottom row. Width and Height size each window, DefaultPosition
 * places window index of count, and Clamp pulls a dragged window back inside the stage.
 */
using System;

namespace BrivoDor;

/// <summary>小窗坐标(左/上),不依赖任何界面框架。</summary>
public readonly record struct PipPoint(double Left, double Top);

/// <summary>
/// 回放画面小窗(PIP)的布局。默认沿窗口右侧纵向排列;舞台过窄或过扁时
/// 改成底部一排横向并排。纯计算,只按舞台尺寸、小窗尺寸和序号给出位置。
/// </summary>
public static class ReplayPipLayout
{
    public const double MinWidth = 132;
    public const double MaxWidth = 190;
    public const double WidthFraction = 0.23;
    public const double HeaderHeight = 26;
    public const double Gap = 8;
    public const double Pad = 10;
    /// <summary>
    /// Used only by Clamp, which therefore allows windows closer to the edge than the default
    /// layout does.
    /// </summary>
    public const double EdgePad = 4;

    /// <summary>舞台过窄(≤ 620)或过扁(宽高比 > 1.95)时用紧凑布局。</summary>
    public static bool Compact(double stageWidth, double stageHeight)
        => stageWidth <= 620 || (stageHeight > 0 && stageWidth > 0 && stageWidth / stageHeight > 1.95);

    /// <summary>小窗宽度:窄舞台按 30% 取 104–150,否则按比例取 MinWidth–MaxWidth。</summary>
    public static double Width(double stageWidth)
        => stageWidth > 0 && stageWidth <= 620
            ? Math.Round(Math.Clamp(stageWidth * 0.30, 104, 150))
            : Math.Round(Math.Clamp(stageWidth * WidthFraction, MinWidth, MaxWidth));

    /// <summary>小窗高度:3:4 画面加上头部。</summary>
    public static double Height(double width) => width * 3 / 4 + HeaderHeight;

    /// <summary>第 index 个小窗(共 count 个)的默认位置。</summary>
    public static PipPoint DefaultPosition(
        double stageW, double stageH, double controlH, double pipW, double pipH, int index, int count)
    {
        // Guards against a zero count and out-of-range indexes, so any input yields a position.
        count = Math.Max(1, count);
        index = Math.Clamp(index, 0, count - 1);
        double right = Math.Max(Pad, stageW - pipW - Pad);
        if (Compact(stageW, stageH))
        {   // 底部一排,从右往左并排
            double top0 = Math.Max(Pad, stageH - controlH - Pad - pipH);
            // Each window steps one pipW plus 8 leftward per later index. With stageW 600 and pipW
            // 150, right is 440, and index 0 of 3 sits at 440 − 2×158 = 124.
            return new PipPoint(Math.Max(Pad, right - (count - 1 - index) * (pipW + 8)), top0);
        }
        // 右侧一列,从控制条上方往上排。
        double bottom = Math.Max(Pad, stageH - controlH - Pad);
        // Index 0 is the top window and the last one sits just above the control bar. With bottom
        // 530, pipH 168.5 and two windows, the tops are 185 and 361.5.
        double top = Math.Max(Pad, bottom - (count - index) * pipH - (count - index - 1) * 8);
        return new PipPoint(right, top);
    }

    /// <summary>拖动后把小窗收回舞台范围内。</summary>
    public static PipPoint Clamp(double left, double top, double stageW, double stageH, double pipW, double pipH)
    {
        var right = Math.Max(EdgePad, stageW - pipW - EdgePad);
        var bottom = Math.Max(EdgePad, stageH - pipH - EdgePad);
        return new PipPoint(Math.Clamp(left, EdgePad, right), Math.Clamp(top, EdgePad, bottom));
    }
}
