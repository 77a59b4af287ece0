/*
 * Policy helpers for handing a launch to an already running instance: a per-session pipe name, a
 * capped exponential retry delay, and a rule for when a failed attempt may be logged. Callers pass
 * in the count of consecutive failures and the time since the last log line; nothing is stored
 * here.
 */
namespace BrivoDor;

/// <summary>
/// 单实例启动投递的管道命名、失败重试退避与日志节流策略。
/// </summary>
public static class SingleInstanceRetry
{
    /// <summary>旧全局管道名；当前按会话区分的管道名见 <see cref="PipeNameForSession"/>。</summary>
    public const string LegacyPipeName = "BrivoDor.LaunchPipe.v1";

    /// <summary>
    /// 投递落败的连续日志节流窗口。原实现无节流，对端一直占着 1 实例锁时投递会秒级
    /// 高频失败并逐条落盘 D/E 行，排查压力比事故本身更大。
    /// </summary>
    public static readonly System.TimeSpan LogWindow = System.TimeSpan.FromSeconds(30);

    /// <summary>投递失败时的重试间隔下界。</summary>
    public static readonly System.TimeSpan MinDelay = System.TimeSpan.FromMilliseconds(200);

    /// <summary>退避上界。</summary>
    public static readonly System.TimeSpan MaxDelay = System.TimeSpan.FromSeconds(2);

    /// <summary>本会话的管道名 = 旧管道名 + 会话 ID。即便旧进程意外残留在别的会话，也不会被串线。</summary>
    public static string PipeNameForSession(int sessionId)
        => LegacyPipeName + ".s" + sessionId;

    /// <summary>第 N 次连续失败后的等待时长。失败 1 次后按指数退避加倍直到上限。</summary>
    public static System.TimeSpan DelayFor(int consecutiveFailures)
    {
        // 失败 1 次返回下界 MinDelay（200ms），
        // 之后每次失败在下界上加倍直到上限 MaxDelay。
        if (consecutiveFailures <= 1) return MinDelay;
        // The exponent is capped at 8 so Pow stays small for large counts. Trace: 2 failures give
        // 400 ms, 3 give 800, 4 give 1600, and 5 would give 3200, cut to the 2000 ms cap.
        double ms = MinDelay.TotalMilliseconds * System.Math.Pow(2, System.Math.Min(consecutiveFailures - 1, 8));
        return System.TimeSpan.FromMilliseconds(System.Math.Min(MaxDelay.TotalMilliseconds, ms));
    }

    /// <summary>连续失败时只取首批若干行，之后按 <see cref="LogWindow"/> 节流，避免 tail 被噪声淹没。</summary>
    public static bool ShouldLog(int consecutiveFailures, System.TimeSpan sinceLastLog)
    {
        // Failures 1 to 3 always log; from the 4th on, a line is written only once 30 seconds have
        // passed since the previous one.
        if (consecutiveFailures <= BurstLogs) return true;
        return sinceLastLog >= LogWindow;
    }

    public const int BurstLogs = 3;
}
