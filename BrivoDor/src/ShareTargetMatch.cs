/*
 * Turns a capture item's name and pixel size into a concrete share target by comparing them with
 * the windows and displays passed in, without guessing. Resolve first collects the windows whose
 * title equals the name exactly and prefers one of the same size. Only when no usable window
 * matches does it look at displays, and it accepts a display only if that size occurs once among
 * them. Anything else comes back as Unresolved with both ids zero, so the caller can refuse the
 * share instead of widening it. Nothing is stored; each call works only from its arguments.
 */
namespace BrivoDor;

/// <summary>
/// 把系统 GraphicsCapturePicker 返回的 <see cref="Windows.Graphics.Capture.GraphicsCaptureItem"/>
/// 还原成可按源共享的目标（显示器句柄 / 窗口句柄）。
/// <para>
/// 背景：GraphicsCaptureItem.NativeHandle 并非可靠的 HMONITOR / HWND，用错会触发 E_INVALIDARG，
/// 表现为"白屏 / 灰色断流 / 海报冻结"。本类只做**几何 + 标题**匹配，结论必须经真机验证：
/// 曾经的"仅窗口 → 窗口共享、否则 → 整屏共享"回退，会把单个窗口选择静默加宽成整屏共享，
/// 是真实隐私缺陷，现已废弃。
/// </para>
/// <para>
/// 风险（写进代码，供未来回归排查）：
/// ① 同尺寸双屏共享会混淆，故仅当"屏幕分辨率候选中它的尺寸唯一"才按屏匹配；
/// ② 匹配不到就返回 <see cref="TargetKind.Unresolved"/> 并由上层拒绝，绝不静默加宽共享面。
/// </para>
/// </summary>
public static class ShareTargetMatch
{
    /// <summary>枚举到的一个显示器，<see cref="Width"/>/<see cref="Height"/> 为物理像素。</summary>
    public readonly record struct DisplayCandidate(nint Id, int Width, int Height);

    /// <summary>枚举到的一个顶层窗口，<see cref="Width"/>/<see cref="Height"/> 为物理像素。</summary>
    public readonly record struct WindowCandidate(nint Id, string Title, int Width, int Height);

    public enum TargetKind
    {
        Window,
        Display,
        /// <summary>几何与标题都匹配不上。调用方应拒绝共享并提示重选，不得静默换成整屏。</summary>
        Unresolved,
    }

    /// <summary>
    /// 匹配结论。窗口段与显示器段都命中时优先窗口——产品语义是"共享这扇窗口"，
    /// 误判成整屏会把邻近窗口一起漏出去。
    /// </summary>
    public readonly record struct Result(
        TargetKind Kind,
        nint WindowId,
        nint DisplayId,
        string WindowTitle);

    /// <summary>
    /// 自动还原目标。
    /// <para>
    /// 标题完全相同的窗口中优先取物理像素尺寸一致的那一扇；没有尺寸一致的则取第一扇同标题窗口。
    /// 没有同标题窗口时按唯一尺寸匹配显示器，仍无法确定时返回 <see cref="TargetKind.Unresolved"/>。
    /// </para>
    /// </summary>
    public static Result Resolve(
        string displayName,
        int width,
        int height,
        IReadOnlyList<DisplayCandidate> displays,
        IReadOnlyList<WindowCandidate> windows)
    {
        string title = displayName ?? "";

        // 同标题窗口中按尺寸消歧；无尺寸命中时取首个同标题窗口。
        var exactTitle = new List<WindowCandidate>();
        foreach (var w in windows)
        {
            // Ordinal comparison is exact per character, so a window whose title differs only in
            // letter case is not a candidate.
            if (string.Equals(w.Title, title, StringComparison.Ordinal)) exactTitle.Add(w);
        }
        if (exactTitle.Count > 0)
        {
            WindowCandidate chosen = exactTitle[0];
            foreach (var w in exactTitle)
            {
                // The first same-titled window with exactly the item's size wins. Example:
                // same-titled windows of 800x600 and 1280x720 with an item of 1280x720 pick the
                // second.
                if (w.Width == width && w.Height == height) { chosen = w; break; }
            }
            // A zero id cannot be shared, so such a match falls through to display matching
            // instead of returning a window target.
            if (chosen.Id != nint.Zero)
                return new Result(TargetKind.Window, chosen.Id, nint.Zero, chosen.Title);
        }

        // ① 屏幕分辨率候选中尺寸唯一才允许按屏匹配，否则同尺寸双屏会混淆。
        DisplayCandidate? soleDisplay = null;
        int displaySizeCount = 0;
        foreach (var d in displays)
        {
            if (d.Width == width && d.Height == height)
            {
                displaySizeCount++;
                soleDisplay = d;
            }
        }
        // Example: two 1920x1080 displays and a 1920x1080 item give a count of 2, so neither is
        // chosen and the result is Unresolved.
        if (displaySizeCount == 1 && soleDisplay is { Id: { } did and not 0 })
            return new Result(TargetKind.Display, nint.Zero, did, "");

        // The requested title is kept so the caller can name what failed to match.
        return new Result(TargetKind.Unresolved, nint.Zero, nint.Zero, title);
    }
}
