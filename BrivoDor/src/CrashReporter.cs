/*
 * Catches crashes and silent exits and turns each into a queued report folder that holds
 * report.json and, for native cases, a gzipped mini dump. InstallHooks connects managed and native
 * handlers that all feed RecordReport. Install also starts a session by writing session.json plus
 * a lock marker, and the room and class setters keep that file current, so a later start can tell
 * what a vanished process was doing. The first fatal path sets the one-shot _fatalHandled flag,
 * removes the lock, writes last-fatal.json and launches an upload process. At the next start,
 * BeginSession reports a dirty exit unless a Windows Error Reporting dump will cover it, and a
 * background loop then claims such dumps and uploads only when privacy consent allows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 崩溃/异常自动上报。
///
/// 四块采集,各管一类消失方式:
///   1. 托管未处理异常 —— AppDomain + Dispatcher + UnobservedTask。
///   2. 进程消失没有托管异常 —— 强杀 / 被杀毒软件干掉 / 断电 / 系统崩溃:留一个
///      <b>会话标记文件</b> —— 干净退出删掉,下次启动发现"标记在但上次进程已不在"就补报一条
///      kind=unknown exceptionType="dirty exit"(课堂/会议内才报)。
///   3. native 崩溃 —— SetUnhandledExceptionFilter + MiniDumpWriteDump(自己 P/Invoke)
///      写 dump → gzip。SUEF 抓不到的崩溃由 <b>WER LocalDumps 兜底</b>(HKCU 注册表 + 崩溃目录),
///      下次启动扫未及上报的 dump 文件认领入队。
///   4. 诊断信息 —— device_id + app/os 版本 + 机型 + 日志尾 + 房间/会话/uid +
///      会话时长 + 上课计时。
///
/// 报告落盘到各自的报告目录,致命崩溃时拉起独立的上传进程送达。
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// Exception type and message placed in the report that BeginSession builds when the previous
    /// process vanished inside a class or room and left no claimable dump.
    /// </summary>
    public const string DirtyExitType = "dirty exit";
    public const string DirtyExitMessage = "进程在课堂中异常消失:没有本地崩溃痕迹(强杀/被杀软干掉/断电/系统崩溃)";

    // ---- native 崩溃:SetUnhandledExceptionFilter + MiniDumpWriteDump ----
    private const int MiniDumpNormal = 0x0000_0000;
    /// <summary>
    /// TryWriteDump ORs these flags: 0 | 0x20 | 0x1000 = 0x1020, a normal mini dump plus unloaded
    /// modules and thread info.
    /// </summary>
    private const int MiniDumpWithUnloadedModules = 0x0000_0020;
    private const int MiniDumpWithThreadInfo = 0x0000_1000;
    /// <summary>EXCEPTION_EXECUTE_HANDLER:filter 已处理完毕,进程随即结束。</summary>
    private const int ExceptionExecuteHandler = 1;
    /// <summary>
    /// The delegate is kept in a static field so it stays reachable while native code holds the
    /// function pointer made from it. A collected delegate would leave the filter pointing at freed
    /// code.
    /// </summary>
    private static readonly UnhandledExceptionFilterProc NativeFilter = OnUnhandledExceptionFilter;
    /// <summary>
    /// Filter that was installed before ours, as returned by SetUnhandledExceptionFilter.
    /// OnUnhandledExceptionFilter chains to it after writing its own report.
    /// </summary>
    private static nint _previousFilter;
    /// <summary>
    /// Ensures the native filter is registered at most once, so _previousFilter never ends up
    /// pointing back at our own filter.
    /// </summary>
    private static bool _nativeFilterInstalled;

    /// <summary>
    /// In-memory copy of session.json, read and changed only under Gate. It stays null until
    /// BeginSession runs, so the room and class setters do nothing before Install.
    /// </summary>
    private static SessionState _session;
    /// <summary>
    /// Set only by BeginSession, so EndSessionClean does nothing in a process that never wrote the
    /// lock marker.
    /// </summary>
    private static bool _ownsSessionLock;
    /// <summary>
    /// Plain flags that make repeated InstallHooks and Install calls return early.
    /// </summary>
    private static bool _hooksInstalled;
    private static bool _sessionStarted;
    /// <summary>
    /// 0 until the first fatal path claims it through Interlocked. Every later fatal event in the
    /// same process writes nothing.
    /// </summary>
    private static int _fatalHandled;
    /// <summary>
    /// One-shot flag for UploadPendingIfAllowed, set only after the consent check passes.
    /// </summary>
    private static int _uploadPendingStarted;
    /// <summary>
    /// Lets the recoverable UI exception be logged once per process, however many times it recurs.
    /// </summary>
    private static int _recoverableUiLogged;

    // 自检钩子用的会话上下文,便于区分自检报告。
    private const string SelfTestRoomId = "r-0000000000000000";
    private const string SelfTestSessionId = "crash-selftest";
    private const uint SelfTestUid = 1001u;

    /// <summary>
    /// Serializes changes to _session and the session.json write that follows each change.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Shared by report.json, session.json and last-fatal.json. It writes camelCase names, reads
    /// names case-insensitively and omits null properties, so a report with no dump has no dump key
    /// at all.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    // 补报判定窗口:WER 认领的 dump 与已上报的致命崩溃时间差在此窗口内 → 同一事实,丢弃 dump。
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns the previously installed top-level filter pointer, or zero if none was installed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint SetUnhandledExceptionFilter(nint lpTopLevelExceptionFilter);

    /// <summary>
    /// SetLastError is on so TryWriteDump can log the Win32 error code after a failed write.
    /// </summary>
    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(nint hProcess, uint processId, SafeFileHandle hFile,
        int dumpType, nint exceptionParam, nint userStreamParam, nint callbackParam);

    /// <summary>
    /// Returns the current-process pseudo-handle, which MiniDumpWriteDump accepts and which needs
    /// no closing.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// 挂所有钩子:AppDomain.UnhandledException / Dispatcher.UnhandledException /
    /// TaskScheduler.UnobservedTaskException / native SUEF + MiniDump。
    /// </summary>
    public static void InstallHooks()
    {
        // If Application.Current is null on the first call, the dispatcher hook below is skipped
        // for good, because this flag blocks any later attempt to add it.
        if (_hooksInstalled) return;
        _hooksInstalled = true;

        // ExceptionObject can be a non-Exception object. In that case ex is null, and the report
        // is still written without a type, message or stack.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            RecordFatal("managed", "AppDomain.UnhandledException", e.ExceptionObject as Exception);

        var app = Application.Current;
        if (app is not null)
        {
            // CrashRecoveryPolicy decides whether the UI exception can be survived. Its first
            // callback marks the event handled and its second logs it. If the policy itself
            // throws, recovered stays false and the exception is recorded as fatal.
            app.DispatcherUnhandledException += (_, e) =>
            {
                var recovered = false;
                try
                {
                    recovered = CrashRecoveryPolicy.TryHandleDispatcherException(
                        e.Exception,
                        () => e.Handled = true,
                        // 诊断写隔离:写日志失败不能影响恢复判据。
                        ex =>
                        {
                            // Exchange returns the old value, so only the first caller sees 0 and
                            // writes the log line.
                            if (Interlocked.Exchange(ref _recoverableUiLogged, 1) != 0) return; // 只记一次
                            try { NordeLixLog.D("crash: 已吞掉可恢复的 UI 异常(本进程只记这一次) " + ex); } catch { /* 写隔离 */ }
                        });
                }
                catch (Exception ex)
                {
                    NordeLixLog.D("crash: 可恢复判据自身失败 " + ex.GetType().Name);
                }
                // A recovered exception writes no report and leaves _fatalHandled untouched, so a
                // later real crash is still recorded.
                if (recovered) return; // 可恢复的 UI 异常,兜住会话不死
                RecordFatal("managed", "DispatcherUnhandledException", e.Exception);
            };
        }

        // Loading here means a failed load is caught and logged at startup instead of surfacing
        // later in the UI.
        WarmUpAccessibilityBridge();

        // Unobserved task exceptions are recorded as non-fatal. A report is queued, but the lock
        // is kept, no upload process is launched and _fatalHandled is not set.
        TaskScheduler.UnobservedTaskException += (_, e) =>
            RecordReport(BuildReport("managed", "TaskScheduler.UnobservedTaskException", ReadSession()),
                fatal: false, ex: e.Exception);

        if (!_nativeFilterInstalled)
        {
            _nativeFilterInstalled = true;
            // Registers the kept delegate as the process-wide top-level filter and keeps the old
            // one for chaining.
            _previousFilter = SetUnhandledExceptionFilter(
                Marshal.GetFunctionPointerForDelegate(NativeFilter));
        }

        NordeLixLog.D("crash: 采集钩子已装(managed×3 + native filter)");
    }

    /// <summary>
    /// 预加载 Accessibility 桥接程序集,避免首次按需加载失败时上冒成致命崩溃。
    /// </summary>
    private static void WarmUpAccessibilityBridge()
    {
        try
        {
            // Loads the assembly by its full display name. Any failure goes only to the log.
            System.Reflection.Assembly.Load("Accessibility, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
            NordeLixLog.D("crash: Accessibility 桥接程序集已预加载");
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"crash: Accessibility 桥接程序集预加载失败(弹层将不可用):{ex}");
        }
    }

    /// <summary>
    /// 挂钩子 + 开会话:写 WER LocalDumps 兜底、检查上次是否脏退出、后台认领 WER dump 并补传。
    /// </summary>
    public static void Install()
    {
        // Hooks go in first, so a crash during session setup is still recorded.
        InstallHooks();
        if (_sessionStarted) return;
        _sessionStarted = true;

        try
        {
            // A registry failure only disables the WER backup. The rest of the session still
            // starts.
            InstallWerLocalDumps();
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: WER LocalDumps 注册表写入失败(仅兜底受影响):" + ex.Message);
        }

        // BeginSession returns session.json as the previous run left it, before overwriting it.
        // Claimed WER dumps therefore carry that run's room, uid and uptime.
        var previous = BeginSession();
        // Fire-and-forget work. Attempt 0 runs at once and later attempts run 15 s apart, so the
        // last scan happens about 45 s after start. For example, a dump written 20 s after start
        // is skipped at 15 s (it does not exist yet) and claimed at 30 s, when it is 10 s old and
        // past the 5 s age test.
        _ = Task.Run(async () =>
        {
            try
            {
                // 最多扫 4 次,间隔 15 秒
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
                    var claimed = ClaimWerDumps(previous);
                    // The first pass always uploads the whole pending queue, including any
                    // dirty-exit report. Later passes upload only after they claim a dump.
                    if (attempt == 0)
                        UploadPendingIfAllowed();
                    else if (claimed)
                        UploadAfterLateClaim();
                    // Stops at the first pass that claims something. A dump that shows up later
                    // waits for the next start.
                    if (claimed) break;
                }
                // The marker is removed once the WER scans have used it.
                ClearLastFatalMarker();
            }
            catch (Exception ex)
            {
                NordeLixLog.D("crash: 启动补传异常 " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Skips the one-shot flag of UploadPendingIfAllowed so a dump claimed late can still be sent.
    /// It runs synchronously on the scanning thread, passing 90 seconds to UploadAll.
    /// </summary>
    private static void UploadAfterLateClaim()
    {
        if (!PrivacyConsentStore.UploadsAllowed) return;
        var baseUrl = CrashUploader.ResolveBase(null);
        try
        {
            var uploaded = CrashUploader.UploadAll(baseUrl, TimeSpan.FromSeconds(90));
            if (uploaded > 0)
                NordeLixLog.D($"crash: 晚到 WER dump 补传成功 {uploaded} 份");
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 晚到 WER dump 补传异常 " + ex.Message);
        }
    }

    /// <summary>
    /// Consent is checked before the one-shot flag is set. A call made before consent therefore
    /// leaves the flag clear, and a call made after consent can still run the upload.
    /// </summary>
    public static void UploadPendingIfAllowed()
    {
        if (!PrivacyConsentStore.UploadsAllowed)
        {
            NordeLixLog.D("crash: 未同意隐私政策或政策待重新确认,跳过崩溃报告补传");
            return;
        }
        if (Interlocked.Exchange(ref _uploadPendingStarted, 1) != 0) return;

        var baseUrl = CrashUploader.ResolveBase(null);
        // Trims the queue, then uploads on a pool thread. Failures are only logged and are not
        // retried in this process.
        Task.Run(() =>
        {
            try
            {
                CrashUploader.EnforceQueueLimits();
                var uploaded = CrashUploader.UploadAll(baseUrl, TimeSpan.FromSeconds(90));
                if (uploaded > 0)
                    NordeLixLog.D($"crash: 启动补传成功 {uploaded} 份");
            }
            catch (Exception ex)
            {
                NordeLixLog.D("crash: 启动补传异常 " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Deletes only the lock marker and leaves session.json in place. The next start then finds no
    /// lock and treats the exit as clean.
    /// </summary>
    public static void EndSessionClean()
    {
        if (!_ownsSessionLock) return;
        try
        {
            if (File.Exists(CrashUploader.SessionLockPath))
                File.Delete(CrashUploader.SessionLockPath);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 删除会话标记失败 " + ex.Message);
        }
    }

    /// <summary>
    /// Sets DuringClass and stores the class context. The persist step also recreates the lock
    /// marker. InRoom is not changed.
    /// </summary>
    public static void SetClassroom(string roomId, string sessionId, uint uid, string role, long classStartAtMs)
    {
        lock (Gate)
        {
            if (_session == null) return;
            _session.DuringClass = true;
            _session.RoomId = roomId ?? "";
            _session.SessionId = sessionId ?? "";
            _session.Uid = uid;
            _session.Role = role ?? "";
            _session.ClassStartAt = classStartAtMs;
            PersistSessionLocked();
        }
    }

    public static void ClearClassroom()
    {
        lock (Gate)
        {
            // Acts only while DuringClass is set. The id fields are shared with SetRoom, so this
            // blanks them even while InRoom is still true.
            if (_session == null || !_session.DuringClass) return;
            _session.DuringClass = false;
            _session.RoomId = "";
            _session.SessionId = "";
            _session.Uid = 0;
            _session.Role = "";
            _session.ClassStartAt = 0;
            PersistSessionLocked();
        }
    }

    /// <summary>
    /// Stores the join time in ClassStartAt. BuildReport computes ClassElapsedSecs only when
    /// DuringClass is set, so for a room alone that value stays 0.
    /// </summary>
    public static void SetRoom(string roomId, string sessionId, uint uid, string role, long joinedAtMs)
    {
        lock (Gate)
        {
            if (_session == null) return;
            _session.InRoom = true;
            _session.RoomId = roomId ?? "";
            _session.SessionId = sessionId ?? "";
            _session.Uid = uid;
            _session.Role = role ?? "";
            _session.ClassStartAt = joinedAtMs;
            PersistSessionLocked();
        }
    }

    public static void ClearRoom()
    {
        lock (Gate)
        {
            if (_session == null || !_session.InRoom) return;
            _session.InRoom = false;
            _session.RoomId = "";
            _session.SessionId = "";
            _session.Uid = 0;
            _session.Role = "";
            _session.ClassStartAt = 0;
            PersistSessionLocked();
        }
    }

    /// <summary>
    /// Returns a copy so callers cannot change the shared state without Gate. Before BeginSession
    /// it returns null.
    /// </summary>
    public static SessionState CurrentSessionSnapshot()
    {
        lock (Gate)
        {
            if (_session == null) return null;
            return new SessionState
            {
                Pid = _session.Pid,
                StartedAt = _session.StartedAt,
                DuringClass = _session.DuringClass,
                InRoom = _session.InRoom,
                RoomId = _session.RoomId,
                SessionId = _session.SessionId,
                Uid = _session.Uid,
                Role = _session.Role,
                ClassStartAt = _session.ClassStartAt,
                AppVersion = _session.AppVersion,
            };
        }
    }

    /// <summary>
    /// 自检钩子:按 kind ∈ {managed, native, failfast, panic} 主动制造一次崩溃;
    /// 会话上下文写入自检房间,便于区分自检报告。
    /// </summary>
    public static void RunSelfTestCrash(string kind)
    {
        // Normalizes input, so " Native " becomes "native". A null kind becomes an empty string
        // and falls to the default branch.
        var normalized = (kind ?? "").Trim().ToLowerInvariant();
        // Writes the self-test room, session and uid into session.json before crashing, so the
        // resulting report carries them.
        SetClassroom(SelfTestRoomId, SelfTestSessionId, SelfTestUid, RoleWire.Name(Role.Host), NowMs());
        NordeLixLog.D("crashTest: kind=" + normalized + " 即将制造崩溃(自检钩子,非生产参数)");
        switch (normalized)
        {
            case "managed":
                // This throw reaches the managed hooks only if nothing up the caller's stack
                // catches it.
                throw new InvalidOperationException("crashTest: 自检用未捕获异常(managed)");
            case "native":
                // Reads address zero to raise an access violation.
                Marshal.ReadInt32(IntPtr.Zero);
                return;
            case "failfast":
                // FailFast ends the process without raising the managed unhandled-exception
                // events.
                Environment.FailFast("crashTest: 自检用 FailFast(failfast)");
                return;
            case "panic":
                // Writes a panic-style line to stderr and exits with code 1. Nothing is thrown, so
                // none of the exception hooks above fire.
                Console.Error.WriteLine("FFI Panic: crashTest 自检用 FFI panic(模拟 LiveKit 绑定)");
                Environment.Exit(1);
                return;
            default:
                NordeLixLog.D("crashTest: 未知类型 " + kind + "(支持 managed|native|failfast|panic),不制造崩溃");
                return;
        }
    }

    private static int OnUnhandledExceptionFilter(nint exceptionInfo)
    {
        // CompareExchange lets only the first fatal path write. exceptionInfo is passed on to
        // MiniDumpWriteDump so the dump holds the faulting context. For example, code 0xC0000005
        // at 0x1234 with a zero fault address gives the message "0xC0000005 @ 0x1234" with no
        // access-address suffix.
        if (Interlocked.CompareExchange(ref _fatalHandled, 1, 0) == 0)
        {
            var info = DescribeNativeException(exceptionInfo);
            var report = BuildReport("native", "SetUnhandledExceptionFilter", ReadSession());
            report.ExceptionType = info.Type;
            report.ExceptionMessage = $"0x{info.Code:X8} @ 0x{info.Address.ToInt64():X}"
                + (info.FaultAddress == IntPtr.Zero ? "" : $"(访问地址 0x{info.FaultAddress.ToInt64():X})");
            report.Stack = "原生崩溃:堆栈见 dump.dmp.gz(服务端解析 faulting module)";
            report.SystemReport = $"Windows 未处理异常:{info.Type} code=0x{info.Code:X8} address=0x{info.Address.ToInt64():X}";
            RecordReport(report, fatal: true, ex: null, saveDump: true, nativeExceptionInfo: exceptionInfo);
        }

        // Returns the previous filter's disposition when one exists. If there is none, or calling
        // it throws, it returns EXCEPTION_EXECUTE_HANDLER.
        if (_previousFilter != IntPtr.Zero)
        {
            try
            {
                return Marshal.GetDelegateForFunctionPointer<UnhandledExceptionFilterProc>(_previousFilter)(exceptionInfo);
            }
            catch (Exception ex)
            {
                NordeLixLog.D("crash: 调用旧 filter 失败 " + ex.Message);
            }
        }
        return ExceptionExecuteHandler;
    }

    // filter 拿到 exceptionInfo 后自己解析 EXCEPTION_POINTERS/EXCEPTION_RECORD(64 位布局,
    // 自己定义结构体),把 code/address/fault address 写进异常信息与 systemReport。
    // 解析任何一步失败都不影响 dump 写出。
    private static NativeExceptionInfo DescribeNativeException(nint exceptionInfo)
    {
        // A zero pointer at either level, or any read error, yields code 0 with the "native crash"
        // label, and the dump is still written.
        try
        {
            if (exceptionInfo == IntPtr.Zero)
                return new NativeExceptionInfo(0, "native crash", IntPtr.Zero, IntPtr.Zero);
            var pointers = Marshal.PtrToStructure<ExceptionPointers>(exceptionInfo);
            if (pointers.ExceptionRecord == IntPtr.Zero)
                return new NativeExceptionInfo(0, "native crash", IntPtr.Zero, IntPtr.Zero);
            // On 64-bit, the ExceptionRecord fields pad NumberParameters so that
            // ExceptionInformation0 sits at offset 32. The fault address is then read from the
            // second element at 32 + 8 = 40, and only when at least two parameters exist.
            var record = Marshal.PtrToStructure<ExceptionRecord>(pointers.ExceptionRecord);
            // 参数数组第二个元素:访问违例时为出错地址
            var faultAddress = record.NumberParameters >= 2
                ? Marshal.ReadIntPtr(pointers.ExceptionRecord,
                    Marshal.OffsetOf<ExceptionRecord>(nameof(ExceptionRecord.ExceptionInformation0)).ToInt32() + IntPtr.Size)
                : IntPtr.Zero;
            return new NativeExceptionInfo(record.ExceptionCode, NativeExceptionName(record.ExceptionCode),
                record.ExceptionAddress, faultAddress);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 解析原生异常记录失败 " + ex.Message);
            return new NativeExceptionInfo(0, "native crash", IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// The unchecked cast lets negative int codes match the hex literals: int -1073741819 becomes
    /// 0xC0000005. Any unlisted code falls back to "native crash".
    /// </summary>
    private static string NativeExceptionName(int code) => unchecked((uint)code) switch
    {
        0xC0000005 => "EXCEPTION_ACCESS_VIOLATION",
        0xC00000FD => "EXCEPTION_STACK_OVERFLOW",
        0xC000001D => "EXCEPTION_ILLEGAL_INSTRUCTION",
        0xC000008C => "EXCEPTION_ARRAY_BOUNDS_EXCEEDED",
        0xC000008D => "EXCEPTION_FLT_DENORMAL_OPERAND",
        0xC0000094 => "EXCEPTION_INT_DIVIDE_BY_ZERO",
        0xC0000096 => "EXCEPTION_PRIV_INSTRUCTION",
        0xC0000409 => "STATUS_STACK_BUFFER_OVERRUN(fail fast)",
        0x80000003 => "EXCEPTION_BREAKPOINT",
        _ => "native crash",
    };

    /// <summary>
    /// Exchange ensures the first managed fatal wins. ReadSession uses session.json as last
    /// persisted, not the in-memory _session.
    /// </summary>
    private static void RecordFatal(string kind, string source, Exception ex)
    {
        if (Interlocked.Exchange(ref _fatalHandled, 1) != 0) return;
        RecordReport(BuildReport(kind, source, ReadSession()), fatal: true, ex: ex);
    }

    /// <summary>
    /// Public entry for fatal errors raised outside the managed hooks. It shares the _fatalHandled
    /// flag, labels the thread "ffi-callback", and dumps the current process with no exception
    /// pointers, since nativeExceptionInfo stays 0.
    /// </summary>
    public static void RecordExternalFatal(string source, string type, string message, string stack, string systemReport = "")
    {
        if (Interlocked.Exchange(ref _fatalHandled, 1) != 0) return;
        var report = BuildReport("native", source, ReadSession());
        report.ExceptionType = ClipHead(type ?? "", 255);
        report.ExceptionMessage = message ?? "";
        report.Stack = stack ?? "";
        if (!string.IsNullOrEmpty(systemReport))
            report.SystemReport = systemReport;
        report.Thread = "ffi-callback";
        report.Context["externalFatal"] = "true";
        RecordReport(report, fatal: true, ex: null, saveDump: true);
    }

    private static void RecordReport(CrashReport report, bool fatal, Exception ex, bool saveDump = false, nint nativeExceptionInfo = 0)
    {
        try
        {
            // An access violation or SEH exception, either direct or as the inner exception, turns
            // the report native and forces a dump.
            var nativeFlavored = ex is AccessViolationException or SEHException
                || ex?.InnerException is AccessViolationException or SEHException;
            if (nativeFlavored)
            {
                saveDump = true;
                report.Kind = "native";
                report.Context["nativeFlavored"] = "true";
            }

            // Exception fields overwrite anything set earlier. The thread is written as "tid=7"
            // for an unnamed thread, or as the name followed by the tid.
            if (ex != null)
            {
                report.ExceptionType = ex.GetType().FullName ?? ex.GetType().Name;
                report.ExceptionMessage = ex.Message ?? "";
                report.Stack = ex.ToString();
                report.Thread = string.IsNullOrEmpty(Thread.CurrentThread.Name)
                    ? $"tid={Environment.CurrentManagedThreadId}"
                    : $"{Thread.CurrentThread.Name} tid={Environment.CurrentManagedThreadId}";
            }

            var dir = CrashUploader.ReportDir(report.ClientReportId);
            Directory.CreateDirectory(dir);

            if (saveDump)
            {
                var rawPath = Path.Combine(dir, "dump.dmp");
                var gzPath = Path.Combine(dir, "dump.dmp.gz");
                // The gzip runs only after a successful raw write. The raw file is deleted only
                // when the gzip succeeds, so on a gzip failure dump.dmp remains and report.Dump
                // stays null.
                var dump = TryWriteDump(rawPath, nativeExceptionInfo) ? GzipInto(rawPath, gzPath) : null;
                if (dump != null)
                {
                    report.Dump = dump;
                    TryDelete(rawPath);
                }
                else
                {
                    // A failure note is added only when SystemReport is empty, so the native
                    // filter's own description is kept.
                    report.SystemReport = report.SystemReport.Length > 0 ? report.SystemReport : "MiniDumpWriteDump 失败(详见日志)";
                }
            }

            // The JSON is written after the dump step so that report.json includes the dump
            // metadata.
            WriteReportJson(dir, report);
            CrashUploader.EnforceQueueLimits();
            if (!fatal) return;

            // Removing the lock stops the next start from also reporting this run as a dirty exit.
            // The marker lets WER dumps of the same crash be dropped.
            ClearSessionLock();
            WriteLastFatalMarker(report);
            CrashUploader.LaunchUploadProcess();
            NordeLixLog.D($"crash: 已落盘 {report.Kind} 报告 {report.ClientReportId}(dir={dir}),上传进程已拉起");
        }
        catch (Exception e)
        {
            // Everything is caught, so a failure here never throws out of a crash handler.
            NordeLixLog.D("crash: 落盘失败 " + e.GetType().Name + ": " + e.Message);
        }
    }

    private static void WriteReportJson(string dir, CrashReport report)
    {
        // Clipping happens before serialization. The temp file followed by a replacing move means
        // report.json is either absent or complete.
        ClipForWire(report);
        var path = Path.Combine(dir, "report.json");
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(report, JsonOpts), new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Short identifying fields keep their start and long text fields keep their end. Uptime and
    /// class time are clamped to 0..2,592,000 s (30 days), and a Uid above 2,147,483,647 is lowered
    /// to that value.
    /// </summary>
    private static void ClipForWire(CrashReport report)
    {
        report.ExceptionType = ClipHead(report.ExceptionType, 255);
        report.Thread = ClipHead(report.Thread, 64);
        report.AppVersion = ClipHead(report.AppVersion, 64);
        report.OsVersion = ClipHead(report.OsVersion, 128);
        report.DeviceModel = ClipHead(report.DeviceModel, 128);
        report.DeviceId = ClipHead(report.DeviceId, 64);
        report.RoomId = ClipHead(report.RoomId, 64);
        report.SessionId = ClipHead(report.SessionId, 64);
        report.Role = ClipHead(report.Role, 16);
        report.ExceptionMessage = ClipTail(report.ExceptionMessage, 8192);
        report.Stack = ClipTail(report.Stack, 256 * 1024);
        report.LogTail = ClipTail(report.LogTail, 256 * 1024);
        report.SystemReport = ClipTail(report.SystemReport, 64 * 1024);
        if (report.Context.Count > 0)
        {
            var json = JsonSerializer.Serialize(report.Context, JsonOpts);
            // The limit is measured in UTF-8 bytes of the serialized map. Above 16 KB, the whole
            // map is replaced by one marker entry.
            if (Encoding.UTF8.GetByteCount(json) > 16 * 1024)
                report.Context = new Dictionary<string, string> { ["_truncated"] = "context 超过 16KB 未保存" };
        }
        report.SessionUptimeSecs = Math.Clamp(report.SessionUptimeSecs, 0, 30 * 24 * 3600);
        report.ClassElapsedSecs = Math.Clamp(report.ClassElapsedSecs, 0, 30 * 24 * 3600);
        if (report.Uid > int.MaxValue)
            report.Uid = int.MaxValue;
    }

    /// <summary>
    /// Lengths are counted in UTF-16 chars, not bytes. Null and empty input both give "".
    /// </summary>
    private static string ClipHead(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length > max ? s.Substring(0, max) : s;
    }

    /// <summary>
    /// Keeps the last max chars behind a marker line. For example, max 8192 and 10000 chars returns
    /// the marker plus the final 8192 chars, so the result is a little longer than max.
    /// </summary>
    private static string ClipTail(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length > max ? "…(前段已截断)…\n" + s.Substring(s.Length - max) : s;
    }

    private static bool TryWriteDump(string rawPath, nint exceptionInfo)
    {
        try
        {
            // FileShare.None keeps other readers out while the dump is written. An exceptionInfo
            // of 0 produces a dump with no exception stream.
            using var stream = new FileStream(rawPath, FileMode.Create, FileAccess.Write, FileShare.None);
            const int dumpType = MiniDumpNormal | MiniDumpWithUnloadedModules | MiniDumpWithThreadInfo;
            var exceptionParam = IntPtr.Zero;
            if (exceptionInfo != IntPtr.Zero)
            {
                exceptionParam = Marshal.AllocHGlobal(Marshal.SizeOf<MiniDumpExceptionInformation>());
                Marshal.StructureToPtr(new MiniDumpExceptionInformation
                {
                    ThreadId = GetCurrentThreadId(),
                    ExceptionPointers = exceptionInfo,
                    ClientPointers = 0,
                }, exceptionParam, false);
            }
            try
            {
                if (!MiniDumpWriteDump(GetCurrentProcess(), (uint)Environment.ProcessId, stream.SafeFileHandle,
                        dumpType, exceptionParam, IntPtr.Zero, IntPtr.Zero))
                {
                    NordeLixLog.D($"crash: MiniDumpWriteDump 失败 err={Marshal.GetLastWin32Error()}");
                    return false;
                }
            }
            finally
            {
                if (exceptionParam != IntPtr.Zero)
                    Marshal.FreeHGlobal(exceptionParam);
            }
            stream.Flush();
            return true;
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 写 dump 失败 " + ex.Message);
            return false;
        }
    }

    private static DumpMeta GzipInto(string rawPath, string gzPath)
    {
        try
        {
            // One pass over the raw file counts its size, feeds SHA-256 and writes gzip data
            // through a 256 KB buffer.
            long rawSize = 0;
            string sha256;
            using (var raw = File.OpenRead(rawPath))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[256 * 1024];
                var tmp = gzPath + ".tmp";
                using (var file = File.Create(tmp))
                using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
                {
                    int read;
                    while ((read = raw.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        rawSize += read;
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        gzip.Write(buffer, 0, read);
                    }
                }
                // Runs after the gzip stream is disposed, so the gzip footer is written before the
                // temp file is moved into place. The hash is lowercase hex of the uncompressed
                // dump.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                sha256 = Convert.ToHexString(sha.Hash).ToLowerInvariant();
                File.Move(tmp, gzPath, true);
            }
            var gzipSize = new FileInfo(gzPath).Length;
            return new DumpMeta { Name = "dump.dmp", SizeBytes = rawSize, GzipSizeBytes = gzipSize, Sha256 = sha256 };
        }
        catch (Exception ex)
        {
            // Any failure returns null. Callers then keep the raw file and leave report.Dump
            // unset.
            NordeLixLog.D("crash: gzip dump 失败 " + ex.Message);
            return null;
        }
    }

    private static string LastFatalPath => Path.Combine(CrashUploader.Root, "last-fatal.json");

    /// <summary>
    /// Records the pid, the report time in Unix ms and the kind. IsDuplicateOfHandledCrash compares
    /// WER dump times against it.
    /// </summary>
    private static void WriteLastFatalMarker(CrashReport report)
    {
        try
        {
            Directory.CreateDirectory(CrashUploader.Root);
            var marker = new LastFatal { Pid = Environment.ProcessId, At = report.OccurredAt, Kind = report.Kind };
            File.WriteAllText(LastFatalPath, JsonSerializer.Serialize(marker, JsonOpts), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 写重复判定标记失败 " + ex.Message);
        }
    }

    /// <summary>
    /// A missing or unreadable marker counts as no previous fatal.
    /// </summary>
    private static LastFatal ReadLastFatalMarker()
    {
        try
        {
            if (!File.Exists(LastFatalPath)) return null;
            return JsonSerializer.Deserialize<LastFatal>(File.ReadAllText(LastFatalPath), JsonOpts);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void ClearLastFatalMarker()
    {
        try
        {
            if (File.Exists(LastFatalPath))
                File.Delete(LastFatalPath);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 清重复判定标记失败 " + ex.Message);
        }
    }

    /// <summary>
    /// For example, marker.At = 1,000,000 and a dump written at 1,500,000 ms differ by 500,000,
    /// which is at most 600,000, so the dump counts as a duplicate. A null marker or At ≤ 0 never
    /// matches.
    /// </summary>
    private static bool IsDuplicateOfHandledCrash(DateTime dumpWrittenUtc, LastFatal marker)
    {
        if (marker == null || marker.At <= 0) return false;
        var writtenMs = new DateTimeOffset(dumpWrittenUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
        return Math.Abs(writtenMs - marker.At) <= (long)DuplicateWindow.TotalMilliseconds;
    }

    // WER LocalDumps 兜底:进程被直接终止、SEH filter 不回调的崩溃只能靠它。
    //   HKCU\Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\BrivoDor.exe
    //     DumpFolder = WER 崩溃目录(HKCU 无需管理员权限)
    //     DumpType = 1(mini dump)DumpCount = 5
    // 下次启动扫 DumpFolder,认领 dump 文件补报成 kind=native 报告。
    private static void InstallWerLocalDumps()
    {
        // Writes only values that are missing or differ. DumpType or DumpCount stored as a
        // non-DWORD is rewritten. Registry errors propagate to the catch in Install.
        var folder = CrashUploader.WerRoot;
        Directory.CreateDirectory(folder);
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\BrivoDor.exe");
        if (!string.Equals(key.GetValue("DumpFolder") as string, folder, StringComparison.OrdinalIgnoreCase))
            key.SetValue("DumpFolder", folder, RegistryValueKind.ExpandString);
        if (key.GetValue("DumpType") is not int dumpType || dumpType != 1)
            key.SetValue("DumpType", 1, RegistryValueKind.DWord);
        if (key.GetValue("DumpCount") is not int dumpCount || dumpCount != 5)
            key.SetValue("DumpCount", 5, RegistryValueKind.DWord);
        NordeLixLog.D("crash: WER LocalDumps 兜底已就绪 folder=" + folder);
    }

    /// <summary>
    /// Scans oldest first and skips files younger than 5 s. Duplicates are deleted and the rest are
    /// claimed. Without a previous session it falls back to session.json, which after BeginSession
    /// describes the current run. Returns true if at least one dump was claimed.
    /// </summary>
    public static bool ClaimWerDumps(SessionState previous = null)
    {
        var claimed = false;
        try
        {
            if (!Directory.Exists(CrashUploader.WerRoot)) return false;
            var lastFatal = ReadLastFatalMarker();
            var dumps = Directory.EnumerateFiles(CrashUploader.WerRoot, "*.dmp")
                .OrderBy(f => File.GetLastWriteTimeUtc(f))
                .ToArray();
            foreach (var dmp in dumps)
            {
                var writtenUtc = File.GetLastWriteTimeUtc(dmp);
                if (DateTime.UtcNow - writtenUtc < TimeSpan.FromSeconds(5)) continue; // WER 可能还在写
                if (IsDuplicateOfHandledCrash(writtenUtc, lastFatal))
                {
                    NordeLixLog.D("crash: WER dump " + Path.GetFileName(dmp) + " 与已上报的崩溃是同一场,丢弃");
                    TryDelete(dmp);
                }
                else if (ClaimOneWerDump(dmp, writtenUtc, previous ?? ReadSession()))
                {
                    claimed = true;
                }
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 扫描 WER dump 目录失败 " + ex.Message);
        }
        return claimed;
    }

    private static bool ClaimOneWerDump(string dmpPath, DateTime crashTimeUtc, SessionState previous)
    {
        try
        {
            // The crash time comes from the dump file's last write time, not from the time of the
            // claim.
            var occurredAt = new DateTimeOffset(crashTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
            var report = BuildReport("native", "Windows Error Reporting LocalDumps", previous, occurredAt);
            report.ExceptionType = "native crash";
            report.ExceptionMessage = "进程未及上报即被系统终止(疑似 stack overflow / fail-fast / 被强杀);系统已留 dump";
            report.Stack = "原生崩溃:堆栈见 dump.dmp.gz(服务端解析 faulting module)";
            var size = new FileInfo(dmpPath).Length;
            report.SystemReport = $"Windows Error Reporting LocalDumps:{Path.GetFileName(dmpPath)}({size} 字节,{crashTimeUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss})";
            report.Context["werDump"] = Path.GetFileName(dmpPath);

            var dir = CrashUploader.ReportDir(report.ClientReportId);
            Directory.CreateDirectory(dir);
            var rawPath = Path.Combine(dir, "dump.dmp");
            var gzPath = Path.Combine(dir, "dump.dmp.gz");
            // Moving the dump out of the WER folder means the next scan cannot claim it again. If
            // the move throws, the dump stays where it was and the method returns false.
            File.Move(dmpPath, rawPath, true);
            var dump = GzipInto(rawPath, gzPath);
            // If the gzip fails, the raw dump.dmp stays in the report folder and the report
            // carries no Dump entry.
            if (dump != null)
            {
                report.Dump = dump;
                TryDelete(rawPath);
            }
            WriteReportJson(dir, report);
            NordeLixLog.D("crash: 已认领 WER dump " + Path.GetFileName(dmpPath) + " → 报告 " + report.ClientReportId);
            return true;
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 认领 WER dump 失败 " + Path.GetFileName(dmpPath) + ": " + ex.Message);
            return false;
        }
    }

    private static SessionState BeginSession()
    {
        // Dirty means the lock marker exists and the pid in the previous session.json is not a
        // live process of this app. For example, a lock present, a dead previous pid, no claimable
        // dump and DuringClass true produce one kind=unknown report.
        var previous = ReadSession();
        var dirty = File.Exists(CrashUploader.SessionLockPath) && !IsPreviousSessionAlive(previous);
        // Reads the marker before it is cleared after the WER scans. A claimable dump means the WER claim will
        // describe the exit, so no dirty-exit report is added.
        var werWillCover = HasClaimableWerDump(ReadLastFatalMarker());
        var reportDirty = dirty && !werWillCover
            && previous != null && (previous.DuringClass || previous.InRoom);

        if (reportDirty)
        {
            var report = BuildReport("unknown", "session.lock(上次没有干净退出)", previous);
            report.ExceptionType = DirtyExitType;
            report.ExceptionMessage = DirtyExitMessage;
            report.Stack = "(无托管堆栈:进程直接消失,没有留下异常)";
            WriteReportJson(EnsureReportDir(report), report);
            NordeLixLog.D("crash: 上次在课堂/会议内脏退出 → 补一条 unknown 报告 " + report.ClientReportId);
        }
        else if (dirty)
        {
            NordeLixLog.D("crash: 上次是脏退出但不在课堂/会议,按口径不入库(只重写标记)");
        }

        // Replaces the session with this process's pid and start time. Persisting also recreates
        // the lock marker for this run.
        lock (Gate)
        {
            _session = new SessionState { Pid = Environment.ProcessId, StartedAt = NowMs(), AppVersion = "0.3.64" };
            _ownsSessionLock = true;
            PersistSessionLocked();
        }
        return previous;
    }

    /// <summary>
    /// Applies the same 5 s age test and duplicate test as ClaimWerDumps without moving anything,
    /// and returns true at the first match.
    /// </summary>
    private static bool HasClaimableWerDump(LastFatal lastFatal)
    {
        try
        {
            if (!Directory.Exists(CrashUploader.WerRoot)) return false;
            foreach (var dmp in Directory.EnumerateFiles(CrashUploader.WerRoot, "*.dmp"))
            {
                var writtenUtc = File.GetLastWriteTimeUtc(dmp);
                if (DateTime.UtcNow - writtenUtc >= TimeSpan.FromSeconds(5) && !IsDuplicateOfHandledCrash(writtenUtc, lastFatal))
                    return true;
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 检查 WER dump 目录失败 " + ex.Message);
        }
        return false;
    }

    private static string EnsureReportDir(CrashReport report)
    {
        var dir = CrashUploader.ReportDir(report.ClientReportId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A pid equal to this process, or a non-positive pid, counts as not alive. The name check
    /// keeps a reused pid owned by another program from looking like the old session.
    /// </summary>
    private static bool IsPreviousSessionAlive(SessionState previous)
    {
        if (previous == null || previous.Pid <= 0 || previous.Pid == Environment.ProcessId) return false;
        try
        {
            // GetProcessById throws when no such process exists, which the catch turns into false.
            using var process = Process.GetProcessById(previous.Pid);
            return !process.HasExited && string.Equals(process.ProcessName, "BrivoDor", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A missing file or bad JSON both give null, and callers then treat the run as having no
    /// context.
    /// </summary>
    private static SessionState ReadSession()
    {
        try
        {
            if (!File.Exists(CrashUploader.SessionPath)) return null;
            return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(CrashUploader.SessionPath), JsonOpts);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 读 session.json 失败 " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Callers hold Gate. Each persist also recreates the lock marker, so a setter called after
    /// EndSessionClean brings the marker back.
    /// </summary>
    private static void PersistSessionLocked()
    {
        if (_session == null) return;
        try
        {
            Directory.CreateDirectory(CrashUploader.Root);
            var path = CrashUploader.SessionPath;
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_session, JsonOpts), new UTF8Encoding(false));
            File.Move(tmp, path, true);
            using (File.Create(CrashUploader.SessionLockPath)) { }
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 写会话标记失败 " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike EndSessionClean, this skips the ownership check. The fatal path in RecordReport uses
    /// it.
    /// </summary>
    private static void ClearSessionLock()
    {
        try
        {
            if (File.Exists(CrashUploader.SessionLockPath))
                File.Delete(CrashUploader.SessionLockPath);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 清会话标记失败 " + ex.Message);
        }
    }

    /// <summary>
    /// Without a session start, startedAt falls back to occurredAt, giving an uptime of 0. For
    /// example, a start at 1,000,000 and an occurrence at 1,125,500 ms give 125 s, because integer
    /// division drops the remainder.
    /// </summary>
    private static CrashReport BuildReport(string kind, string source, SessionState session, long? occurredAtMs = null)
    {
        var occurredAt = occurredAtMs ?? NowMs();
        var startedAt = session?.StartedAt > 0 ? session.StartedAt : occurredAt;
        var duringClass = session?.DuringClass ?? false;
        var report = new CrashReport
        {
            ClientReportId = Guid.NewGuid().ToString("D"),
            OccurredAt = occurredAt,
            Kind = kind,
            AppVersion = "0.3.64",
            OsVersion = DeviceMeta.OsVersion(),
            DeviceModel = DeviceMeta.DeviceModel(),
            DeviceId = CrashUploader.ReadDeviceId(),
            BuildChannel = BuildChannels.Current,
            LogTail = CrashUploader.ReadLogTail(),
            SessionUptimeSecs = (int)Math.Max(0L, (occurredAt - startedAt) / 1000),
            DuringClass = duringClass,
            ClassElapsedSecs = duringClass && session?.ClassStartAt > 0
                ? (int)Math.Max(0L, (occurredAt - session.ClassStartAt) / 1000)
                : 0,
            RoomId = session?.RoomId ?? "",
            SessionId = session?.SessionId ?? "",
            Uid = session?.Uid ?? 0,
            Role = session?.Role ?? "",
            Context = new Dictionary<string, string>
            {
                ["source"] = source,
                ["pid"] = Environment.ProcessId.ToString(),
                ["runtime"] = Environment.Version.ToString(),
                ["logPath"] = CrashUploader.LogPath,
            },
        };
        // The pid and runtime in Context always describe the process building the report, even
        // when it is claiming an older dump.
        if (session?.InRoom == true)
            report.Context["inRoom"] = "true";
        return report;
    }

    /// <summary>
    /// Failures are only logged, so cleanup never interrupts the report path.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("crash: 删除临时文件失败 " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// UTC Unix time in milliseconds, the unit of every stored timestamp here.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Parsed native exception: raw code, readable name, instruction address and the accessed
    /// address (zero when unavailable).
    /// </summary>
    private readonly record struct NativeExceptionInfo(int Code, string Type, nint Address, nint FaultAddress);

    /// <summary>
    /// Stored as last-fatal.json. At is the fatal report time in Unix ms.
    /// </summary>
    private sealed class LastFatal
    {
        public int Pid { get; set; }
        public long At { get; set; }
        public string Kind { get; set; } = "";
    }

    /// <summary>
    /// Persisted as camelCase session.json. StartedAt and ClassStartAt are Unix ms, and
    /// ClassStartAt also holds the room join time.
    /// </summary>
    public sealed class SessionState
    {
        public int Pid { get; set; }
        public long StartedAt { get; set; }
        public bool DuringClass { get; set; }
        public bool InRoom { get; set; }
        public uint Uid { get; set; }
        public long ClassStartAt { get; set; }
        public string RoomId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string Role { get; set; } = "";
        public string AppVersion { get; set; } = "";
    }

    /// <summary>
    /// Serialized as report.json in each report folder. Dump stays null when no dump was saved, and
    /// JsonOpts then omits the property.
    /// </summary>
    public sealed class CrashReport
    {
        public long OccurredAt { get; set; }
        public int SessionUptimeSecs { get; set; }
        public bool DuringClass { get; set; }
        public int ClassElapsedSecs { get; set; }
        public uint Uid { get; set; }
        public DumpMeta Dump { get; set; }
        public int Attempts { get; set; }
        public long NextAttemptAt { get; set; }
        public long ServerReportId { get; set; }
        public bool DumpUploaded { get; set; }
        public string ClientReportId { get; set; } = "";
        public string Platform { get; set; } = "windows";
        public string Kind { get; set; } = "unknown";
        public string AppVersion { get; set; } = "";
        public string OsVersion { get; set; } = "";
        public string DeviceModel { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string BuildChannel { get; set; } = "release";
        public string ExceptionType { get; set; } = "";
        public string ExceptionMessage { get; set; } = "";
        public string Thread { get; set; } = "";
        public string Stack { get; set; } = "";
        public string SystemReport { get; set; } = "";
        public string LogTail { get; set; } = "";
        public Dictionary<string, string> Context { get; set; } = new();
        public string RoomId { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string Role { get; set; } = "";
    }

    /// <summary>
    /// SizeBytes is the uncompressed dump size, GzipSizeBytes is the compressed file size, and
    /// Sha256 is the lowercase hex hash of the uncompressed bytes.
    /// </summary>
    public sealed class DumpMeta
    {
        public long SizeBytes { get; set; }
        public long GzipSizeBytes { get; set; }
        public string Name { get; set; } = "dump.dmp";
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// Mirrors EXCEPTION_POINTERS: a pointer to the exception record followed by a pointer to the
    /// CPU context.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct MiniDumpExceptionInformation
    {
        public uint ThreadId;
        public nint ExceptionPointers;
        public int ClientPointers;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ExceptionPointers
    {
        public nint ExceptionRecord; // PEXCEPTION_RECORD
        public nint ContextRecord;   // PCONTEXT
    }

    /// <summary>
    /// Mirrors the leading fields of EXCEPTION_RECORD up to the first ExceptionInformation element.
    /// It is only read from memory the system passes in and is never allocated here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ExceptionRecord // EXCEPTION_RECORD(x64)
    {
        public int ExceptionCode;
        public int ExceptionFlags;
        public nint ExceptionRecordPtr; // 链表(不用)
        public nint ExceptionAddress;
        public int NumberParameters;
        public nint ExceptionInformation0; // 参数数组首元素
    }

    /// <summary>
    /// Signature of a top-level exception filter: it takes an EXCEPTION_POINTERS pointer and
    /// returns a handling disposition.
    /// </summary>
    private delegate int UnhandledExceptionFilterProc(nint exceptionInfo);
}
