/*
 * Appends each message with a local timestamp to a temp-folder log file under one shared lock,
 * then echoes it to the console.
 */
namespace NordeLix;

/// <summary>
/// 诊断日志 —— 对等 Swift NordeLixLog.log。
/// 写到 %TEMP%\nordelix-windows.log(发布版无控制台,必须落盘)。
/// 线程安全:共享锁 + 失败吞掉。同时输出到控制台(带标记前缀 NORDELIX_LOG)。
/// </summary>
public static class NordeLixLog
{
    private static readonly object Gate = new();

    private static string Path => System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "nordelix-windows.log");

    public static void D(string s)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {s}\n";
        lock (Gate)
        {
            try { System.IO.File.AppendAllText(Path, line); } catch { /* 磁盘满/只读盘:静默丢弃 */ }
        }
        // The console write sits outside the lock, so under concurrent calls console order can
        // differ from file order.
        Console.WriteLine("NORDELIX_LOG " + s);
    }
}
