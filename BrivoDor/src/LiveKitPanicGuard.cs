/*
 * Wraps the standard error writer so that the line the native LiveKit layer writes before its
 * panic exit is turned into a crash report first. Install swaps Console.Error once. The wrapper
 * forwards every write unchanged and assembles the characters into lines. Any line beginning with
 * "FFI Panic: " hands its trimmed remainder to OnPanic, which logs and records the report without
 * stopping the exit that follows.
 */
using System.IO;
using System.Text;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// LiveKit FFI 的 Rust panic 会让进程直接退出,崩溃处理来不及落盘。
///
/// 机理:Rust 侧 panic 先向 stderr 写「FFI Panic: &lt;reason&gt;」,随后绑定层调用 Environment.Exit(1)。
/// Exit 后 Main 里的 finally 与崩溃报告一律不会跑。
///
/// 这里把 Console.Error 包一层,识别到 panic 行时先落一份报告;
/// 保留绑定的默认行为(Exit(1)),退出码仍非 0。
/// </summary>
public static class LiveKitPanicGuard
{
    private const string PanicPrefix = "FFI Panic: ";
    private static int _installed;

    public static void Install()
    {
        // Exchange lets only the caller that flips 0 to 1 proceed, so repeated or racing calls
        // install one wrapper. The flag stays 1 even if SetError fails, so there is no retry.
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;
        try
        {
            Console.SetError(new PanicWriter(Console.Error));
            NordeLixLog.D("crash: LiveKit FFI panic 哨兵已装(绑定的 Panic 会 Exit(1),此处先落报告)");
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: LiveKit FFI panic 哨兵安装失败 " + ex.Message);
        }
    }

    private static void OnPanic(string message)
    {
        // Each step has its own catch and nothing escapes, because this runs inside a write made
        // by the binding and must not surface as an exception there.
        try { NordeLixLog.D("crash: LiveKit FFI panic: " + message); } catch { }
        try
        {
            CrashReporter.RecordExternalFatal("LiveKit FFI Panic",
                "LiveKit.FFI.Panic",
                message,
                "(Rust 侧 panic:没有托管堆栈;绑定随即调用 Environment.Exit(1),进程直接消失)",
                "livekit_ffi panic event (FfiEvent.MessageOneofCase.Panic)");
        }
        catch (Exception ex)
        {
            try { NordeLixLog.D("crash: panic 报告落盘失败 " + ex.Message); } catch { }
        }
    }

    /// <summary>
    /// 原样转发、单行攒行、探测绝不抛出去影响绑定本身的写。
    /// </summary>
    private sealed class PanicWriter : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly StringBuilder _line = new();
        private readonly object _gate = new();

        public PanicWriter(TextWriter inner) => _inner = inner;

        public override Encoding Encoding => _inner.Encoding;

        public override void Write(char value)
        {
            // Forwarding comes first, so the real stream gets the text in its original order.
            // TextWriter's char-array overloads reach this method one character at a time.
            _inner.Write(value);
            Append(value);
        }

        public override void Write(string? value)
        {
            _inner.Write(value);
            if (value is null) return;
            foreach (var ch in value) Append(ch);
        }

        public override void WriteLine(string? value)
        {
            _inner.WriteLine(value);
            if (value is not null) foreach (var ch in value) Append(ch);
            EndLine();
        }

        public override void WriteLine()
        {
            _inner.WriteLine();
            EndLine();
        }

        public override void Flush()
        {
            _inner.Flush();
            base.Flush();
        }

        private void Append(char ch)
        {
            string? done = null;
            lock (_gate)
            {
                // Carriage returns are dropped, so "FFI Panic: x\r\n" gives the same line as a
                // bare \n. A line keeps at most 8 KiB characters and drops the rest until the
                // newline, yet the prefix at its start is kept.
                if (ch == '\r') return;
                if (ch == '\n') done = TakeLineLocked();
                else if (_line.Length < 8 * 1024) _line.Append(ch);
            }
            // Inspect runs after the lock is released, so the report is recorded without holding
            // _gate.
            if (done is not null) Inspect(done);
        }

        private void EndLine()
        {
            string? done;
            lock (_gate) done = TakeLineLocked();
            if (done is not null) Inspect(done);
        }

        private string? TakeLineLocked()
        {
            // An empty buffer yields null, so blank lines and back-to-back newlines are never
            // inspected.
            if (_line.Length == 0) return null;
            var s = _line.ToString();
            _line.Clear();
            return s;
        }

        private static void Inspect(string line)
        {
            if (!line.StartsWith(PanicPrefix, StringComparison.Ordinal)) return;
            OnPanic(line[PanicPrefix.Length..].Trim());
        }
    }
}
