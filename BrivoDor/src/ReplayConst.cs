/*
 * Holds the shared millisecond thresholds and the tick length used to keep tiles in sync, plus the
 * selectable playback rates.
 */
namespace BrivoDor;

/// <summary>
/// 回放引擎阈值(真源:ReplayView.js:20-36 的 D + :51 的 TICK_MS)。
/// 跨平台必须共用同一份数值,否则双端观感不一致。
/// </summary>
public static class ReplayConst
{
    /// <summary>尾部对齐容差。</summary>
    public const long TailAlignTolMs = 10000;

    /// <summary>跳转容差。</summary>
    public const long SeekTolMs = 1200;

    /// <summary>调速容差。</summary>
    public const long NudgeTolMs = 300;

    /// <summary>引擎节拍。</summary>
    public const long TickMs = 250;

    /// <summary>媒体已到尽头的容差。</summary>
    public const long MediaEndTolMs = 200;

    /// <summary>
    /// Playback rates listed fastest first, from 3x down to 0.5x.
    /// </summary>
    public static readonly float[] Rates = { 3f, 2f, 1.5f, 1.25f, 1f, 0.75f, 0.5f };
}
