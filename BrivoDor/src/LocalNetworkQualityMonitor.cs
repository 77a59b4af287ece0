/*
 * Debounces the local weak-network warning with two timestamps. OnQuality records where the
 * current poor or good stretch began, and Tick, given the same clock, shows the warning after
 * 5,000 ms of continuous poor readings and hides it after 8,000 ms of continuous good ones.
 */
namespace BrivoDor;

/// <summary>
/// 本机弱网提示防抖: 弱网持续 5 秒才显示"当前网络质量不佳";
/// 显示后网络恢复正常并持续 8 秒才消失.
/// </summary>
public sealed class LocalNetworkQualityMonitor
{
    /// <summary>弱网连续这么久不恢复就显示.</summary>
    public const long ShowAfterMs = 5_000;
    /// <summary>
    /// While shown, good readings must last this long without a poor one before the warning hides.
    /// </summary>
    public const long HideAfterMs = 8_000;

    /// <summary>
    /// Changed only by Tick and Reset; OnQuality just reports it.
    /// </summary>
    public bool Visible { get; private set; }
    /// <summary>当前弱网片段的起点; 恢复好 → null. </summary>
    public long? PoorSinceMs { get; private set; }
    /// <summary>显示中收到好指标的起点; 又差 → null. </summary>
    public long? GoodSinceMs { get; private set; }

    /// <summary>收到一条本机网络质量指标.</summary>
    public bool OnQuality(bool poor, long nowMs)
    {
        if (poor)
        {
            GoodSinceMs = null;
            PoorSinceMs ??= nowMs;
        }
        else
        {
            PoorSinceMs = null;
            // Good time is tracked only while shown; before that, a good reading just ends the
            // poor stretch.
            if (Visible) GoodSinceMs ??= nowMs;
            else GoodSinceMs = null;
        }
        return Visible;
    }

    /// <summary>边界: Poor 起 5 秒、好起 8 秒. 返回当前 Visible(调用方刷新显隐).</summary>
    public bool Tick(long nowMs)
    {
        if (!Visible)
        {
            // Example: poor at 1,000, Tick at 6,000 shows the warning; a good reading at 3,000
            // would have cleared the start and restarted the wait.
            if (PoorSinceMs is { } start && nowMs - start >= ShowAfterMs)
                Visible = true;
        }
        else if (GoodSinceMs is { } good && nowMs - good >= HideAfterMs)
        {
            Visible = false;
            // Both stamps are cleared on hiding, so a new warning needs a fresh 5,000 ms poor
            // stretch.
            PoorSinceMs = null;
            GoodSinceMs = null;
        }
        return Visible;
    }

    public void Reset()
    {
        Visible = false;
        PoorSinceMs = null;
        GoodSinceMs = null;
    }

    /// <summary>事件 uid 是否是本机: 本机 uid 为 0 时改用 fallbackUid 比较.</summary>
    public static bool IsLocalParticipant(uint eventUid, uint localUid, uint fallbackUid)
        => eventUid == (localUid != 0 ? localUid : fallbackUid);
}
