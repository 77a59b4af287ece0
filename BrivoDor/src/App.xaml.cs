/*
 * Runs startup. Self-check, upload and LiveKit check modes exit early. Otherwise the app reports
 * landing opens, registers its link scheme, checks codecs, becomes the single primary instance,
 * gets privacy consent and shows the home window. Primary status is a named mutex in the logon
 * session plus a named pipe. A later launch sends its first link-like argument over the pipe and
 * waits for a one-line ack, and the primary's background listener routes each request on the UI
 * thread. Launch requests and landing codes that arrive before consent are queued and replayed
 * once consent is given and the home window exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using NordeLix;
using BrivoDor.Meeting;

namespace BrivoDor;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Owned only by the primary instance. OnExit releases and disposes it.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Cancelled in OnExit. This stops the listener loop whether it is waiting for a connection,
    /// reading, or sleeping between retries.
    /// </summary>
    private readonly CancellationTokenSource _pipeCts = new();
    /// <summary>
    /// Payloads received while the consent dialog is open and no home window exists. Entries are
    /// distinct and are replayed by FlushPendingLaunchPayloads.
    /// </summary>
    private readonly List<string> _pendingLaunchPayloads = new();

    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\BrivoDor.SingleInstance.v1";

    private static int CurrentSessionId()
    {
        // Falls back to session 0 when the process session can't be read, so a pipe name can still
        // be derived.
        try { return Process.GetCurrentProcess().SessionId; }
        catch { return 0; }
    }

    /// <summary>
    /// Computed once from the session id. The listener and the forwarding client both use this
    /// name.
    /// </summary>
    private static readonly string LaunchPipeName = SingleInstanceRetry.PipeNameForSession(CurrentSessionId());

    /// <summary>
    /// Tried only when nothing answers on the session pipe, so a primary listening under this fixed
    /// name can still receive the link.
    /// </summary>
    private static readonly string LegacyLaunchPipeName = "BrivoDor.LaunchPipe.v1";

    /// <summary>
    /// How long a forwarding instance waits for the primary's one-line reply.
    /// </summary>
    private static readonly TimeSpan LaunchAckWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long a losing instance waits for the primary to release the mutex after a hand-off was
    /// not accepted.
    /// </summary>
    private static readonly TimeSpan TakeoverWait = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Landing codes seen before consent: at most 20, each distinct, always accessed under
    /// PendingLandingGate.
    /// </summary>
    private static readonly List<string> PendingLandingCodes = new();
    private static readonly object PendingLandingGate = new();

    /// <summary>
    /// NoServer means every connect attempt threw. NoAnswer means a connection was made but no line
    /// came within LaunchAckWait. Rejected means a line arrived that is not an accepted ack.
    /// </summary>
    private enum ForwardOutcome { Accepted, NoServer, NoAnswer, Rejected }

    private const string AckFront = "front";
    private const string AckJoin = "join";
    private const string AckShuttingDown = "shutting-down";
    private const string AckRestored = "restored";
    private const string AckRestoredJoin = "restored+join";

    /// <summary>
    /// shutting-down, and any other reply, counts as refusal, so the sender goes on to wait for a
    /// takeover.
    /// </summary>
    private static bool IsAcceptedAck(string ack)
    {
        return ack == AckFront
            || ack == AckJoin
            || ack == AckRestored
            || ack == AckRestoredJoin;
    }

    /// <summary>
    /// True only while the modal consent dialog is open. Together with a null _home, it makes
    /// HandleLaunchRequest queue requests instead of routing them.
    /// </summary>
    private bool _consentPending;
    /// <summary>
    /// Cleared when the home window closes. That close also calls Shutdown, since ShutdownMode is
    /// OnExplicitShutdown and nothing else ends the app.
    /// </summary>
    private HomeWindow? _home;

    public App()
    {
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LaunchArgs.Parse(e.Args);
        // Crash/error test and upload runs set the bypass, so the consent gate further down does
        // not stop them.
        if (LaunchArgs.CrashTest != null || LaunchArgs.ErrorTest != null || !string.IsNullOrEmpty(LaunchArgs.CrashUploadBase))
            PrivacyConsentStore.SelfTestBypass = true;

        // Self-check modes exit with the check's result as the exit code, before logging, the
        // mutex or consent are set up.
        if (LaunchArgs.AppUpdateSelfCheck)
        {
            Shutdown(AppUpdate.RunSelfCheck());
            return;
        }
        if (e.Args.Contains("-qrScanSelfCheck", StringComparer.OrdinalIgnoreCase))
        {
            Shutdown(QrScanSelfCheck.Run());
            return;
        }
        if (e.Args.Contains("-shareZoomSelfCheck", StringComparer.OrdinalIgnoreCase))
        {
            Shutdown(ShareZoomLogic.RunSelfCheck());
            return;
        }
        if (LaunchArgs.VirtualBgSelfCheck)
        {
            Shutdown(VirtualBgSelfCheck.Run());
            return;
        }

        // The LiveKit check returns before the single-instance mutex is taken, so it can run
        // beside a primary instance.
        LiveKitPanicGuard.Install();
        if (TryStartLiveKitCheck(e.Args)) return;

        // Upload modes run the uploader and shut down without creating any window.
        if (LaunchArgs.UploadCrashes)
        {
            CrashUploader.RunUploadProcess(LaunchArgs.CrashUploadBase);
            Shutdown();
            return;
        }
        if (LaunchArgs.UploadErrors)
        {
            ErrorReporter.RunUploadProcess(LaunchArgs.CrashUploadBase);
            Shutdown();
            return;
        }

        UiThread.Init(Dispatcher);
        NordeLixLog.D($"app start pid={Environment.ProcessId} args count={e.Args.Length}");
        // The AppContext switch is only read and logged here, never set.
        var zoneSwitch = AppContext.TryGetSwitch("Switch.System.Windows.Net.DoNotApplyZoneCheckForDefaultCredentials", out var zoneSwitchOn) && zoneSwitchOn;
        NordeLixLog.D($"app runtime={Environment.Version} replay-remote-media-switch={zoneSwitch}");
        CrashReporter.InstallHooks();
        RegisterNordeLixScheme();

        var codecProblem = NordeLixApi.DescribeCodecProblem();
        if (codecProblem != null)
        {
            NordeLixLog.D("app codec self-check FAILED: " + codecProblem);
            ErrorReporter.ReportErrorText("media", "codec self-check", codecProblem, "startup", null);
        }
        else
        {
            NordeLixLog.D("app codec self-check OK");
        }

        // A losing instance shuts down in both cases: when its link was handed to the primary, and
        // when the user was told it could not be delivered.
        if (!TryBecomePrimary(e.Args))
        {
            Shutdown();
            return;
        }
        // Runs before consent is known. Without consent, ReportLandingOpen queues the code instead
        // of sending it.
        ReportLandingOpen(LaunchArgs.ShortCode);

        if (!PrivacyConsentStore.HasAgreed && !PrivacyConsentStore.SelfTestBypass)
        {
            _consentPending = true;
            bool agreed;
            try
            {
                // ShowDialog returns bool?, and only true counts as agreement. Closing the dialog
                // any other way is treated as refusal.
                agreed = new PrivacyConsentWindow().ShowDialog() == true;
            }
            finally
            {
                // Cleared in finally, so a throwing dialog cannot leave incoming launch requests
                // queued for good.
                _consentPending = false;
            }
            if (!agreed)
            {
                NordeLixLog.D("privacy: 用户不同意隐私政策,应用退出");
                Shutdown();
                return;
            }
            PrivacyConsentStore.MarkAgreed("");
            NordeLixLog.D("privacy: 用户已同意隐私政策(首启)");
        }

        // Reporters are installed only after consent or bypass. CrashReporter.InstallHooks ran
        // earlier, before the mutex.
        CrashReporter.Install();
        ErrorReporter.Install();
        // Sends the codes queued before consent, now that consent holds.
        FlushPendingLandingOpens();

        if (LaunchArgs.CrashTest is { } crashTest)
        {
            CrashReporter.RunSelfTestCrash(crashTest);
            Shutdown();
            return;
        }
        if (LaunchArgs.ErrorTest is { } errorTest)
        {
            Shutdown(ErrorReporter.RunSelfTest(errorTest));
            return;
        }

        // The home window is created before the flush. With _home set and _consentPending false,
        // queued payloads are routed rather than queued again.
        ShowHomeWindow(null, null);
        FlushPendingLaunchPayloads();

        var replayUrl = LaunchArgs.ConsumeReplayUrl();
        if (!string.IsNullOrEmpty(replayUrl)) OpenReplayInBrowser(replayUrl);

        // UI preview opens a classroom window with fixed placeholder values. It uses the host role
        // only when UiPreviewRole equals "host", ignoring case.
        if (LaunchArgs.UiPreview)
        {
            var role = string.Equals(LaunchArgs.UiPreviewRole, "host", StringComparison.OrdinalIgnoreCase)
                ? Role.Host
                : Role.Participant;
            var preview = new ClassroomWindow("UI-PREVIEW", 12345u, role, "ui-preview", "", "UI 预览教室", "", "", "",
                960, 720, 15, 632, 480, 15, 0L, 0L, null, "", "", null, "", 0L, 0L, null, false);
            preview.Show();
        }
    }

    /// <summary>
    /// A meeting number takes precedence over a short code. At startup both are null, so only the
    /// window is shown.
    /// </summary>
    private void ShowHomeWindow(string? deepLinkCode = null, string? meetingNo = null)
    {
        var home = new HomeWindow();
        _home = home;
        MainWindow = home;
        // The home window is the app's lifetime: closing it ends the process.
        home.Closed += (_, _) =>
        {
            _home = null;
            Shutdown();
        };
        home.Show();
        if (!string.IsNullOrEmpty(meetingNo))
        {
            home.HandleExternalMeetingNo(meetingNo);
            return;
        }
        if (!string.IsNullOrEmpty(deepLinkCode))
            home.HandleExternalShortCode(deepLinkCode);
    }

    /// <summary>
    /// Order: flush pending error reports for up to 3 s, mark the crash session clean, stop the
    /// pipe listener, then release the mutex.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        ErrorReporter.FlushOnExit(TimeSpan.FromSeconds(3));
        CrashReporter.EndSessionClean();
        _pipeCts.Cancel();
        try
        {
            // A failed release is logged, and the handle is still disposed below.
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch (Exception ex)
        {
            NordeLixLog.D("release mutex failed: " + ex.Message);
        }
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Expects -liveKitCheck url room token [title] in that order. For example, args
    /// ["-liveKitCheck","u","r","t","-camOn"] give idx 0, and 3 &lt; 5 passes the length check.
    /// args[4] starts with '-', so the default title is used.
    /// </summary>
    private bool TryStartLiveKitCheck(string[] args)
    {
        var idx = Array.IndexOf(args, "-liveKitCheck");
        // Returns false, letting normal startup continue, when fewer than three values follow the
        // flag.
        if (idx < 0 || idx + 3 >= args.Length) return false;

        var url = args[idx + 1];
        var room = args[idx + 2];
        var token = args[idx + 3];
        var title = idx + 4 < args.Length && !args[idx + 4].StartsWith('-') ? args[idx + 4] : "LiveKit 自检";
        var camOn = args.Contains("-camOn", StringComparer.OrdinalIgnoreCase);
        var micOn = args.Contains("-micOn", StringComparer.OrdinalIgnoreCase);

        UiThread.Init(Dispatcher);
        // Meeting and join records are built locally. Only the LiveKit url, token and room come
        // from the arguments.
        var info = new MeetingApi.MeetingInfo("123456789", title, "自检", "active", 100, 1, 0L, 0L, 0L, false, 0, 0,
            0L, 0L, 0L, false, "", "", "meeting", true);
        var join = new MeetingApi.MeetingJoin(info, "", "", 1u, "Windows 自检", "host",
            new MeetingApi.LiveKitInfo(url, token, room), 0L, "", null, false, true, false, true, null, null, true, null);
        var window = new MeetingRoomWindow(join, "off", micOn, camOn);
        NordeLixLog.D($"liveKitCheck: 自检窗口 camOn={camOn} micOn={micOn} args={args.Length}");
        window.Show();
        return true;
    }

    /// <summary>
    /// A fresh mutex, a free existing mutex, or an abandoned one each make this instance primary.
    /// Otherwise it tries to hand the launch over, then waits up to TakeoverWait for the primary to
    /// let go.
    /// </summary>
    private bool TryBecomePrimary(string[] args)
    {
        // initiallyOwned is false, so even the creator takes ownership explicitly with WaitOne.
        var primary = new Mutex(false, SingleInstanceMutexName, out var createdNew);
        if (createdNew && primary.WaitOne(0))
        {
            _singleInstanceMutex = primary;
            StartPipeListener();
            return true;
        }

        try
        {
            // A zero timeout succeeds when a previous primary has already released the mutex.
            if (primary.WaitOne(0))
            {
                _singleInstanceMutex = primary;
                StartPipeListener();
                return true;
            }
        }
        catch (AbandonedMutexException)
        {
            // AbandonedMutexException still grants ownership: the previous owner exited without
            // releasing.
            _singleInstanceMutex = primary;
            StartPipeListener();
            return true;
        }

        // After a successful hand-off the handle is disposed without this instance ever owning the
        // mutex.
        if (TryHandOffLaunch(args))
        {
            primary.Dispose();
            return false;
        }

        try
        {
            // Reached after NoAnswer or Rejected, for example a shutting-down reply: the primary
            // may be exiting, so wait for it to release.
            if (primary.WaitOne(TakeoverWait))
            {
                NordeLixLog.D("single instance: 主实例已让出互斥体,本实例接管");
                _singleInstanceMutex = primary;
                StartPipeListener();
                return true;
            }
        }
        catch (AbandonedMutexException)
        {
            NordeLixLog.D("single instance: 主实例遗留互斥体(已退出),本实例接管");
            _singleInstanceMutex = primary;
            StartPipeListener();
            return true;
        }

        // The primary neither accepted the launch nor released the mutex in time, so the user is
        // told to retry.
        NordeLixLog.D($"single instance: 主实例 {TakeoverWait.TotalSeconds:0}s 内既未接活也未让位,本次启动未生效");
        NotifyLaunchNotDelivered();
        primary.Dispose();
        return false;
    }

    private bool TryHandOffLaunch(string[] args)
    {
        var payload = args
            .FirstOrDefault(a => a.StartsWith("nordelix://", StringComparison.OrdinalIgnoreCase)
                              || a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                              || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            ?? "";

        var primaryAttempt = ForwardToPipe(LaunchPipeName, payload);
        if (primaryAttempt == ForwardOutcome.Accepted) return true;
        // NoAnswer and Rejected mean a primary is present, so the legacy pipe is skipped and the
        // caller waits for takeover.
        if (primaryAttempt != ForwardOutcome.NoServer) return false;
        return ForwardToPipe(LegacyLaunchPipeName, payload) == ForwardOutcome.Accepted;
    }

    private ForwardOutcome ForwardToPipe(string pipeName, string payload)
    {
        // Up to 4 attempts, each with a 500 ms connect and a 250 ms pause on failure. That is
        // about 3 s in the worst case before NoServer.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                client.Connect(500);
                // Lets any process take the foreground, so the primary can bring its window
                // forward.
                Win32.AllowSetForegroundWindow(Win32.ASFW_ANY);
                // Both ends use UTF-8 without a BOM. AutoFlush pushes the line out before this
                // side blocks reading the reply.
                using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(client, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
                writer.WriteLine(payload);
                // Null covers both a timeout and a read error.
                var ack = ReadLineWithin(reader, LaunchAckWait);
                if (ack == null)
                {
                    NordeLixLog.D($"single instance: 主实例无应答(pipe={pipeName} attempt {attempt}),转接管等待");
                    return ForwardOutcome.NoAnswer;
                }
                if (!IsAcceptedAck(ack))
                {
                    NordeLixLog.D($"single instance: 主实例应答 {ack}(pipe={pipeName}),本实例等待接管");
                    return ForwardOutcome.Rejected;
                }
                NordeLixLog.D($"single instance: 已交给主实例处理 (pipe={pipeName} attempt {attempt}, ack={ack}, " +
                              $"payload={(payload.Length == 0 ? "<plain>" : payload)})");
                return ForwardOutcome.Accepted;
            }
            catch (Exception e)
            {
                NordeLixLog.D($"single instance: forward retry {attempt} (pipe={pipeName}): {e.Message}");
                // After the first failure only, a non-empty payload is also tried once over the
                // one-way protocol on the same pipe name. A plain launch is never sent that way.
                if (attempt == 0 && payload.Length > 0 && ForwardLegacy(pipeName, payload))
                    return ForwardOutcome.Accepted;
                Thread.Sleep(250);
            }
        }
        return ForwardOutcome.NoServer;
    }

    /// <summary>
    /// Writes the payload without waiting for a reply. Success only means the connect and write did
    /// not throw.
    /// </summary>
    private static bool ForwardLegacy(string pipeName, string payload)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            client.Connect(500);
            Win32.AllowSetForegroundWindow(Win32.ASFW_ANY);
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            writer.WriteLine(payload);
            NordeLixLog.D("single instance: 主实例是老版本(单向管道),已按老协议转交(不等应答)");
            return true;
        }
        catch (Exception e)
        {
            NordeLixLog.D("single instance: 老协议转发也没成: " + e.Message);
            return false;
        }
    }

    private static string? ReadLineWithin(StreamReader reader, TimeSpan timeout)
    {
        try
        {
            var t = reader.ReadLineAsync();
            // On timeout the read task is left pending. The caller's using blocks then dispose the
            // stream under it.
            return t.Wait(timeout) ? t.Result : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs a background loop that serves one connection at a time and recreates the server after
    /// each request or error.
    /// </summary>
    private void StartPipeListener()
    {
        var pipeName = LaunchPipeName;
        NordeLixLog.D($"single instance: 监听启动 pipe={pipeName} session={CurrentSessionId()}");
        _ = Task.Run(async () =>
        {
            var consecutiveFailures = 0;
            var lastLoggedAt = DateTime.MinValue;
            while (!_pipeCts.IsCancellationRequested)
            {
                try
                {
                    // maxNumberOfServerInstances is 1, so a second primary-side server on this
                    // name would fail to be created.
                    using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    // A successful connect resets the failure count that drives the backoff.
                    await server.WaitForConnectionAsync(_pipeCts.Token).ConfigureAwait(false);
                    consecutiveFailures = 0;

                    string payload;
                    using (var reader = new StreamReader(server, new UTF8Encoding(false), false, 1024, leaveOpen: true))
                    {
                        // A client that closes without sending a line yields an empty payload,
                        // handled as a plain launch.
                        payload = await reader.ReadLineAsync(_pipeCts.Token).ConfigureAwait(false) ?? "";
                    }
                    NordeLixLog.D("single instance: launch request payload=" + (payload.Length == 0 ? "<plain>" : payload));

                    string ack;
                    try
                    {
                        // Invoke runs HandleLaunchRequest synchronously on the UI thread. If the
                        // dispatcher can no longer run it, the exception becomes a shutting-down
                        // ack so the sender waits for takeover.
                        ack = Dispatcher.Invoke(() => HandleLaunchRequest(payload)) ?? "ok";
                    }
                    catch (Exception ex)
                    {
                        NordeLixLog.D("single instance: 启动请求没能送达 UI 线程: " + ex.GetType().Name + ": " + ex.Message);
                        ack = AckShuttingDown;
                    }
                    NordeLixLog.D("single instance: launch request ack=" + ack);

                    using var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                    await writer.WriteLineAsync(ack).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Repeated failures get growing delays from SingleInstanceRetry. Logging is
                    // throttled using the time since the last logged error.
                    consecutiveFailures++;
                    var delay = SingleInstanceRetry.DelayFor(consecutiveFailures);
                    var now = DateTime.UtcNow;
                    if (SingleInstanceRetry.ShouldLog(consecutiveFailures, now - lastLoggedAt))
                    {
                        lastLoggedAt = now;
                        NordeLixLog.D($"single instance pipe error (连续第 {consecutiveFailures} 次,{delay.TotalMilliseconds:0}ms 后重试): {ex.Message}");
                    }
                    try
                    {
                        // Cancellation during the backoff ends the loop.
                        await Task.Delay(delay, _pipeCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        });
    }

    /// <summary>
    /// Extraction priority is replay URL, then meeting number, then short code, so at most one of
    /// the three is non-null.
    /// </summary>
    private string HandleLaunchRequest(string payload)
    {
        var replayUrl = LaunchArgs.TryExtractReplayUrl(payload);
        var meetingNo = replayUrl == null ? LaunchArgs.TryExtractMeetingNo(payload) : null;
        var code = replayUrl == null && meetingNo == null ? LaunchArgs.TryExtractCode(payload) : null;

        // While consent is pending, the request is stored once and answered front, so the sender
        // exits instead of waiting to take over.
        if (_consentPending && _home == null)
        {
            if (!_pendingLaunchPayloads.Contains(payload))
                _pendingLaunchPayloads.Add(payload);
            NordeLixLog.D($"single instance: 首启同意窗期间暂存启动请求(排队 {_pendingLaunchPayloads.Count} 条)");
            return AckFront;
        }

        // Only short codes are reported as landing opens, before routing.
        if (code != null) ReportLandingOpen(code);

        var home = _home;
        // The state is Startup whenever no home window exists.
        var state = home != null ? LaunchRouting.UiState.Ui : LaunchRouting.UiState.ShuttingDown;
        var request = replayUrl != null ? LaunchRouting.Request.ReplayDeepLink
                    : meetingNo != null ? LaunchRouting.Request.MeetingDeepLink
                    : code != null      ? LaunchRouting.Request.DeepLink
                    : LaunchRouting.Request.Plain;
        var action = LaunchRouting.Decide(state, request);

        NordeLixLog.D($"single instance: state={state} request={request} → {action} " +
                      $"replay={replayUrl ?? "-"} meeting={meetingNo ?? "-"} code={code ?? "-"}");
        // Each routed action maps to front or join. Any other action answers shutting-down, which
        // the sender treats as refusal.
        switch (action)
        {
            case LaunchRouting.Action.BringExistingUiToFront:
                home!.BringToFrontFromExternalLaunch();
                return AckFront;
            case LaunchRouting.Action.JoinInExistingUi:
                home!.HandleExternalShortCode(code!);
                return AckJoin;
            case LaunchRouting.Action.OpenMeetingInExistingUi:
                home!.HandleExternalMeetingNo(meetingNo!);
                return AckJoin;
            case LaunchRouting.Action.OpenReplayInBrowser:
                OpenReplayInBrowser(replayUrl!);
                return AckFront;
            default:
                return AckShuttingDown;
        }
    }

    private static void OpenReplayInBrowser(string rawUrl)
    {
        // The raw link is resolved against the web base URL. An empty result is logged and nothing
        // opens.
        var url = MeetingLink.ResolveReplayUrl(rawUrl, MeetingApi.WebBaseUrl);
        if (string.IsNullOrEmpty(url))
        {
            NordeLixLog.D("replay deep link: 空地址,忽略 raw=" + rawUrl);
            return;
        }
        try
        {
            NordeLixLog.D("replay deep link: open browser " + url);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e) { NordeLixLog.D("replay deep link open failed: " + e.Message); }
    }

    private void FlushPendingLaunchPayloads()
    {
        if (_pendingLaunchPayloads.Count == 0) return;

        // Copied and cleared first. Each payload is then handled separately, so one failure is
        // logged and the rest still run.
        var payloads = _pendingLaunchPayloads.ToArray();
        _pendingLaunchPayloads.Clear();
        NordeLixLog.D($"single instance: 同意后落地暂存的 {payloads.Length} 条启动请求");
        foreach (var payload in payloads)
        {
            try
            {
                HandleLaunchRequest(payload);
            }
            catch (Exception e)
            {
                NordeLixLog.D("single instance: 落地暂存请求失败 " + e.Message);
            }
        }
    }

    /// <summary>
    /// Shown by the losing instance, which has no home window. It tells the user the previous exit
    /// hasn't finished and to try again in a few seconds.
    /// </summary>
    private static void NotifyLaunchNotDelivered()
    {
        try
        {
            MessageBox.Show("小统智学上一次退出还没走完,这次没能打开。\n请稍等几秒再试一次。", "小统智学",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception e)
        {
            NordeLixLog.D("single instance: 提示用户失败: " + e.Message);
        }
    }

    /// <summary>
    /// An empty code is ignored. Without consent the code is queued instead of sent.
    /// </summary>
    private static void ReportLandingOpen(string code)
    {
        if (string.IsNullOrEmpty(code)) return;
        if (!PrivacyConsentStore.HasAgreed)
        {
            lock (PendingLandingGate)
            {
                // Codes past the 20th distinct one are dropped, and duplicates are never queued
                // twice.
                if (!PendingLandingCodes.Contains(code) && PendingLandingCodes.Count < 20)
                    PendingLandingCodes.Add(code);
            }
            NordeLixLog.D("landing open: 未同意隐私政策,暂存 code=" + code + ",同意后补报");
            return;
        }
        SendLandingOpenReport(code);
    }

    /// <summary>
    /// Does nothing without consent. The queue is copied and cleared under the lock, and the
    /// reports are sent outside it.
    /// </summary>
    private static void FlushPendingLandingOpens()
    {
        if (!PrivacyConsentStore.HasAgreed) return;

        string[] codes;
        lock (PendingLandingGate)
        {
            if (PendingLandingCodes.Count == 0) return;
            codes = PendingLandingCodes.ToArray();
            PendingLandingCodes.Clear();
        }
        NordeLixLog.D($"landing open: 补报同意前暂存的 {codes.Length} 条回执");
        foreach (var code in codes) SendLandingOpenReport(code);
    }

    /// <summary>
    /// Fire-and-forget POST of JSON {code, platform:"windows"} with a 3 s timeout. Failures are
    /// only logged, never retried.
    /// </summary>
    private static void SendLandingOpenReport(string code)
    {
        var body = System.Text.Json.JsonSerializer.Serialize(new
        {
            code,
            platform = "windows"
        });
        _ = Task.Run(async () =>
        {
            try
            {
                var http = NordeLixApi.MakeSession();
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var resp = await http.PostAsync("https://api-server.example/rtc/landing/open", content, cts.Token);
                NordeLixLog.D($"landing open reported ({(int)resp.StatusCode})");
            }
            catch (Exception e) { NordeLixLog.D("landing open report failed: " + e.Message); }
        });
    }

    /// <summary>
    /// Registers per user under HKCU\Software\Classes\nordelix.
    /// </summary>
    private static void RegisterNordeLixScheme()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return;

            // The quoted "%1" passes the whole link as one argument, which TryHandOffLaunch then
            // finds among the args.
            var command = "\"" + exePath + "\" \"%1\"";
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\nordelix");
            using var commandKey = scheme.CreateSubKey(@"shell\open\command");
            // When the command already matches, nothing is written, including the display name and
            // URL Protocol values.
            if (commandKey.GetValue(null) as string == command) return;
            commandKey.SetValue(null, command);
            scheme.SetValue(null, "URL:小统智学短链");
            // An empty URL Protocol value marks the key as a URL scheme handler for the shell.
            scheme.SetValue("URL Protocol", "");
            NordeLixLog.D("nordelix scheme registered");
        }
        catch (Exception e)
        {
            NordeLixLog.D("register nordelix scheme failed: " + e.Message);
        }
    }
}
