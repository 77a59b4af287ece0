/*
 * Turns each error report into a sanitized event, drops repeats by fingerprint within a time
 * window, and caps new entries at 60 per hour bucket. Past that cap, a single aggregated storm
 * record stands in for the rest. Each kept event is written as a JSON file under Root. Uploads run
 * on background tasks: ScheduleUpload gathers reports for 2 seconds, then UploadAll posts up to 20
 * of the oldest due files per batch and deletes, marks or backs off each file according to the
 * response. Gate serializes the dedupe table, the hourly counters and all queue listing and
 * writing. Interlocked flags allow one upload loop and at most one waiting upload and one waiting
 * retry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 报错上报:每条报错写一个 JSON 文件到 AppData\Local\NordeLix\errors\。
/// - 进程内按指纹去重(窗口内重复只计次,不入队)。
/// - 入队后稍后批量上传,失败按退避重试,文件留待下次再传。
/// </summary>
public static class ErrorReporter
{
    /// <summary>
    /// 独立上传模式的命令行参数 / Command-line argument for the standalone upload mode.
    /// </summary>
    public const string UploadArgument = "--upload-errors";

    /// <summary>
    /// 本地队列目录,启动补上传 / Local queue root (replayed at cold start).
    /// </summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NordeLix", "errors");

    // 重复报错的计数最多每 5 秒写回文件一次,减轻频繁写盘。
    private const long DedupePersistIntervalMs = 5000;

    /// <summary>
    /// Upper bound for a single POST. PostBatch uses a smaller caller timeout when one is given,
    /// but never a larger one: 2.5 s stays 2.5 s, while 60 s becomes 20 s.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Queue files are written with camelCase names and with nulls omitted, and read back
    /// case-insensitively, so an event survives a read and rewrite through the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Guards the Dedupe table, the hourly counters and every queue listing or file write; methods
    /// ending in Locked expect the caller to already hold it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// These flags hold 0 or 1 and are switched with Interlocked. _installed lets Install run once
    /// per process, _uploading lets only one UploadAll loop run, and the two scheduled flags keep
    /// at most one delayed upload and one delayed retry waiting.
    /// </summary>
    private static int _installed;
    private static int _uploading;
    private static int _uploadScheduled;
    private static int _retryScheduled;

    // 去重表项:首次时间、上次写回时间、队列文件与累计次数
    private sealed class DedupeEntry
    {
        /// <summary>
        /// Start of the dedupe window. IsDuplicate is given this first-seen time, so the window
        /// counts from the first occurrence, not from the latest repeat.
        /// </summary>
        public long FirstMs;
        /// <summary>
        /// Time of the last count write-back, compared against DedupePersistIntervalMs.
        /// </summary>
        public long LastPersistMs;
        public string FilePath = "";   // 对应的队列文件,用于回写计次
        /// <summary>
        /// Occurrences including the first; the increments cap it at 10000.
        /// </summary>
        public int Count = 1;
    }

    // 指纹 → 去重项;窗口内重复只计次
    private static readonly Dictionary<string, DedupeEntry> Dedupe = new();

    // 每小时计数:超过上限改记"错误风暴"聚合,只计数不再入队
    private static long _hourBucket = -1;
    /// <summary>
    /// Raised once for each new non-duplicate report, before its file is written, so a failed write
    /// still counts; duplicates and storm bumps never raise it.
    /// </summary>
    private static int _hourEvents; // 本小时已入队条数
    /// <summary>
    /// Raised by CountBatch before each POST whatever its outcome, and checked against 30 by
    /// HourlyBatchLimitReached.
    /// </summary>
    private static int _hourBatches; // 本小时已上传批次

    /// <summary>
    /// 上报报错,只写本地队列,立刻返回。
    /// </summary>
    public static void ReportError(string category, string message, Exception? ex = null,
                                   string page = "", Dictionary<string, string>? context = null)
    {
        // Both stay empty when no exception is given, so the event then carries only the message.
        var exceptionType = "";
        var stack = "";
        try
        {
            if (ex != null)
            {
                // FullName can be null for some types, hence the fallback to Name; ToString gives
                // the full exception text, including inner exceptions and the stack trace.
                exceptionType = ex.GetType().FullName ?? ex.GetType().Name;
                stack = ex.ToString();
            }
        }
        catch (Exception) { }
        Report(category, exceptionType, message, stack, ThreadName(), page, context);
    }

    /// <summary>
    /// 上报非异常报错,显式给出类型 / Report a non-exception error with an explicit type.
    /// </summary>
    public static void ReportErrorText(string category, string exceptionType, string message,
                                       string page = "", Dictionary<string, string>? context = null)
    {
        // No stack is recorded, so the fingerprint rests on the category, type, message and page
        // alone.
        Report(category, exceptionType, message, "", ThreadName(), page, context);
    }

    /// <summary>
    /// ExceptionType of the aggregated record written by BumpStormLocked.
    /// </summary>
    private const string StormType = "error storm";

    /// <summary>
    /// Everything runs inside a catch-all, so reporting an error cannot throw into the caller. The
    /// fingerprint is computed from the already sanitized and head-clipped fields, so two reports
    /// match when their sanitized text matches.
    /// </summary>
    private static void Report(string category, string exceptionType, string message, string stack,
                               string thread, string page, IReadOnlyDictionary<string, string>? context)
    {
        try
        {
            // One timestamp serves the event time, session uptime, dedupe window and hour bucket,
            // so they agree with each other.
            var now = CrashReporter.NowMs();
            var session = CrashReporter.CurrentSessionSnapshot();
            var e = new ErrorEvent
            {
                ClientReportId = Guid.NewGuid().ToString("D"),
                OccurredAt = now,
                Kind = "error",
                Category = ErrorCategories.Normalize(category),
                ExceptionType = ErrorReportPolicy.ClipHead(exceptionType, 255),
                Message = ErrorReportPolicy.SanitizeText(message),
                Stack = ErrorReportPolicy.SanitizeText(stack),
                Thread = ErrorReportPolicy.ClipHead(thread, 64),
                Page = ErrorReportPolicy.ClipHead(page, 255),
                Context = ErrorReportPolicy.SanitizeContext(context)
            };
            ApplySession(e, session, now);
            e.Fingerprint = ErrorReportPolicy.Fingerprint("windows", e.Category, e.ExceptionType, e.Message, e.Stack, e.Page);
            ErrorReportPolicy.ClipForWire(e);

            // The dedupe lookup, hourly counting and file write share one lock, so two threads
            // reporting the same fingerprint cannot both enqueue it.
            lock (Gate)
            {
                // 窗口内重复报错:只计次,不入队
                PruneDedupeLocked(now);
                // Repeats are checked before the hourly limit, so suppressed duplicates never use
                // up the 60 enqueues.
                if (Dedupe.TryGetValue(e.Fingerprint, out var entry) &&
                    ErrorReportPolicy.IsDuplicate(entry.FirstMs, now))
                {
                    entry.Count = Math.Min(entry.Count + 1, 10000);
                    // Count write-back is throttled. After a first report at 0 s, ten repeats one
                    // second apart rewrite the file at 5 s and 10 s; the in-memory Count holds the
                    // rest until the next write-back.
                    if (now - entry.LastPersistMs >= DedupePersistIntervalMs)
                    {
                        entry.LastPersistMs = now;
                        PersistCountLocked(entry);
                    }
                    return;
                }

                RollHourLocked(now); // 进入新小时时重置计数
                // The 61st distinct report in one hour bucket, and every one after it, goes to the
                // storm record instead of getting its own file.
                if (_hourEvents >= ErrorReportPolicy.HourlyMaxEvents)
                {
                    // 达到每小时上限:改记聚合记录,不逐条入队
                    BumpStormLocked(now);
                    return;
                }

                _hourEvents++;

                var dedupeEntry = new DedupeEntry { FirstMs = now, Count = 1, LastPersistMs = now };
                var target = Path.Combine(Root, e.ClientReportId + ".json");
                // The entry is stored even when the write fails, with an empty FilePath. Repeats
                // are then still suppressed, but their counts are not persisted.
                dedupeEntry.FilePath = WriteEventFileLocked(target, e) ? target : "";
                Dedupe[e.Fingerprint] = dedupeEntry;
                // Enforced after each write so the new file is counted. The oldest files are
                // dropped first, which can include files still waiting to upload.
                EnforceQueueLimitsLocked();
            }

            // Called outside the lock. ScheduleUpload only starts a background task, so the
            // reporting call returns without any network I/O.
            ScheduleUpload(); // 入队后稍后批量上传
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 入队失败 " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Fills the session fields from a snapshot that may be null; with no session or no start time,
    /// uptime is 0. For example, StartedAt 1,000,000 and now 1,125,500 give an uptime of 125 s. The
    /// room id goes into RoomId only during class; otherwise an in-room meeting number goes into
    /// Context as meetingNo.
    /// </summary>
    private static void ApplySession(ErrorEvent report, CrashReporter.SessionState? session, long now)
    {
        var started = session?.StartedAt > 0 ? session.StartedAt : now;
        report.SessionUptimeSecs = (int)Math.Max(0, (now - started) / 1000);
        report.DuringClass = session?.DuringClass == true;
        // Stays 0 outside class or without a class start time; Max returns 0 when the start time
        // is later than now.
        report.ClassElapsedSecs = report.DuringClass && session != null && session.ClassStartAt > 0
            ? (int)Math.Max(0, (now - session.ClassStartAt) / 1000)
            : 0;
        if (session?.DuringClass == true)
        {
            report.RoomId = session.RoomId ?? "";
        }
        else
        {
            report.RoomId = "";
            if (session?.InRoom == true && !string.IsNullOrEmpty(session.RoomId))
            {
                report.Context["meetingNo"] = session.RoomId!;
            }
        }
        report.SessionId = session?.SessionId ?? "";
        report.Uid = session?.Uid ?? 0;
        report.Role = session?.Role ?? "";
        if (session?.InRoom == true)
        {
            report.Context["inRoom"] = "true";
        }
    }

    /// <summary>
    /// Returns, for example, "Main tid=1" for a named thread or "tid=7" for an unnamed one, and an
    /// empty string if reading the thread fails.
    /// </summary>
    private static string ThreadName()
    {
        try
        {
            var name = Thread.CurrentThread.Name;
            return string.IsNullOrEmpty(name)
                ? $"tid={Environment.CurrentManagedThreadId}"
                : $"{name} tid={Environment.CurrentManagedThreadId}";
        }
        catch (Exception)
        {
            return "";
        }
    }

    // ---- 上传 ----

    /// <summary>
    /// 进程启动:后台补传遗留的报错队列。
    /// </summary>
    public static void Install()
    {
        // Exchange returns the previous value, so only the first call proceeds. Consent is checked
        // later, inside UploadAll.
        if (Interlocked.Exchange(ref _installed, 1) != 0) return;
        _ = Task.Run(() =>
        {
            try
            {
                lock (Gate)
                {
                    // Trims an oversized queue and stale temp files before the 90-second replay.
                    EnforceQueueLimitsLocked();
                }
                var sent = UploadAll(ResolveBase(null), TimeSpan.FromSeconds(90));
                if (sent > 0) SafeLog($"error-report: 启动补传 {sent} 条");
            }
            catch (Exception ex)
            {
                SafeLog("error-report: 启动补传异常 " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    /// <summary>
    /// 进程正常退出前在短预算内补传队列。
    /// </summary>
    public static void FlushOnExit(TimeSpan budget)
    {
        try
        {
            // Both checks come before any HTTP work, so a quick exit stays quick. CountPending
            // counts every queue file, including ones already given up.
            if (CountPending() == 0) return;
            if (!PrivacyConsentStore.UploadsAllowed) return;
            // Each request is limited to 2.5 s inside the caller's budget. The deadline is only
            // checked between batches, so the last POST can run past it by up to that timeout.
            var sent = UploadAll(ResolveBase(null), budget, TimeSpan.FromSeconds(2.5));
            if (sent > 0) SafeLog($"error-report: 退出前补传 {sent} 条");
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 退出前补传异常 " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// --upload-errors 独立上传模式:整理队列后上传,结束即返回。
    /// </summary>
    public static void RunUploadProcess(string? explicitBase = null)
    {
        // 未同意隐私政策时跳过上传,保留本地队列
        if (!PrivacyConsentStore.UploadsAllowed)
        {
            SafeLog($"error-report: 未同意隐私政策或政策待重新确认,跳过上传 pid={Environment.ProcessId}");
            return;
        }
        var baseUrl = ResolveBase(explicitBase);
        SafeLog($"error-report: 独立上传进程 pid={Environment.ProcessId} base={baseUrl}");
        try
        {
            lock (Gate)
            {
                EnforceQueueLimitsLocked();
            }
            // One pass with a 60-second budget; any files left over stay for a later run.
            var sent = UploadAll(baseUrl, TimeSpan.FromSeconds(60));
            SafeLog($"error-report: 上传进程结束(本次成功 {sent} 条)");
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 上传进程异常 " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// 与崩溃上报相同的方式解析 baseUrl。
    /// </summary>
    public static string ResolveBase(string? explicitBase)
    {
        return CrashUploader.ResolveBase(explicitBase);
    }

    /// <summary>
    /// Success deletes the batch files, Retry backs each one off and ends the loop, and GiveUp
    /// marks them so they are never picked again.
    /// </summary>
    private enum UploadOutcome { Success, Retry, GiveUp }

    /// <summary>
    /// 逐批上传,直到预算用完或队列为空;返回成功条数。
    /// requestTimeout 为 null 时用 20 秒。
    /// </summary>
    public static int UploadAll(string baseUrl, TimeSpan budget, TimeSpan? requestTimeout = null)
    {
        // 未同意隐私政策时不上传(本地队列保留)
        if (!PrivacyConsentStore.UploadsAllowed)
        {
            SafeLog("error-report: 未同意隐私政策或政策待重新确认,跳过报错上传");
            return 0;
        }
        // A concurrent caller does not wait: it returns 0 and ScheduleUpload tries again about 2 s
        // later, so two loops never choose the same files.
        if (Interlocked.Exchange(ref _uploading, 1) != 0)
        {
            // 已有上传进行中:稍后再排一次
            ScheduleUpload();
            return 0;
        }
        try
        {
            // The budget is checked only before each batch; a POST already under way finishes or
            // times out on its own.
            var deadline = DateTime.UtcNow + budget;
            var totalSent = 0;
            while (DateTime.UtcNow < deadline)
            {
                var batch = NextBatch();
                if (batch.Count == 0) break;

                var now = CrashReporter.NowMs();
                // At most 30 batches per hour bucket. With up to 20 events each, that caps uploads
                // at 600 events an hour; the rest wait for the next bucket.
                if (HourlyBatchLimitReached(now))
                {
                    SafeLog("error-report: 本小时批次上限(30)已到,剩余留本地等下个周期");
                    break;
                }
                // Counted before posting, so failed and given-up batches also use up the hourly
                // allowance.
                CountBatch(now);

                var outcome = PostBatch(baseUrl, batch, requestTimeout);
                switch (outcome)
                {
                    case UploadOutcome.Success:
                        foreach (var item in batch) TryDelete(item.Path);
                        totalSent += batch.Count;
                        break;
                    // The loop goes on after GiveUp because marked files drop out of NextBatch.
                    case UploadOutcome.GiveUp:
                        foreach (var item in batch) GiveUp(item);
                        break;
                    // On Retry, every file in the batch is backed off and the loop ends at this
                    // first failing batch; ScheduleRetry starts the next pass when the earliest
                    // backoff expires.
                    default:
                        foreach (var item in batch) Fail(item);
                        ScheduleRetry();
                        return totalSent;
                }
            }
            return totalSent;
        }
        catch (Exception ex)
        {
            // An exception returns 0 even if earlier batches were already deleted as sent.
            SafeLog("error-report: 上传异常 " + ex.GetType().Name + ": " + ex.Message);
            return 0;
        }
        finally
        {
            // Cleared in finally, so a thrown exception never leaves uploads blocked.
            Interlocked.Exchange(ref _uploading, 0);
        }
    }

    private static void ScheduleUpload()
    {
        // Only the first caller starts a task; reports arriving while it waits ride on the same
        // delayed upload.
        if (Interlocked.CompareExchange(ref _uploadScheduled, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // 稍等 2 秒,合并连续报错一起上传
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (Exception) { /* ignore */ }
            // Cleared before uploading, so a report arriving during this upload schedules a fresh
            // pass instead of being missed.
            Interlocked.Exchange(ref _uploadScheduled, 0);
            try
            {
                UploadAll(ResolveBase(null), TimeSpan.FromSeconds(20));
            }
            catch (Exception ex)
            {
                SafeLog("error-report: 后台上传异常 " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    private static void ScheduleRetry()
    {
        // At most one retry task waits at a time.
        if (Interlocked.CompareExchange(ref _retryScheduled, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            var delay = TimeSpan.FromSeconds(30);
            try
            {
                var now = CrashReporter.NowMs();
                // Finds the earliest NextAttemptAt among files still below 6 attempts. Unreadable
                // files are skipped here; NextBatch deletes them later.
                var nextDue = long.MaxValue;
                foreach (var f in ListQueueFiles())
                {
                    var e = ReadEventFile(f.Path);
                    if (e != null && e.Attempts < 6)
                        nextDue = Math.Min(nextDue, e.NextAttemptAt);
                }
                // No retryable file is left, so the flag is cleared and the task stops without
                // uploading.
                if (nextDue == long.MaxValue)
                {
                    Interlocked.Exchange(ref _retryScheduled, 0);
                    return;
                }
                // Waits until the earliest due time, capped at 30 minutes: due in 90 s gives a 90
                // s wait, and due in 2 hours gives 30 minutes. If that time has already passed,
                // the 30-second default stays.
                if (nextDue > now) // 等到最早可重试的时间,最长 30 分钟
                    delay = TimeSpan.FromMilliseconds(Math.Min(nextDue - now, (long)TimeSpan.FromMinutes(30).TotalMilliseconds));
            }
            catch (Exception) { /* ignore */ }
            try
            {
                await Task.Delay(delay).ConfigureAwait(false);
            }
            catch (Exception) { /* ignore */ }
            // Cleared before uploading, so a failure in this pass can schedule the next retry.
            Interlocked.Exchange(ref _retryScheduled, 0);
            try
            {
                UploadAll(ResolveBase(null), TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                SafeLog("error-report: 重试上传异常 " + ex.GetType().Name + ": " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Size comes from the directory listing and feeds the queue-limit sums; Event is filled only
    /// by NextBatch.
    /// </summary>
    private sealed class QueueItem
    {
        public string Path = "";
        public long Size;
        public ErrorEvent Event = new();
    }

    /// <summary>
    /// Walks the queue oldest first by last write time and takes up to 20 files that have fewer
    /// than 6 attempts and are due. A file rewritten by Fail or by a count write-back moves behind
    /// untouched ones. Files at 6 attempts are skipped but stay on disk.
    /// </summary>
    private static List<QueueItem> NextBatch()
    {
        var result = new List<QueueItem>();
        var now = CrashReporter.NowMs();
        foreach (var f in ListQueueFiles())
        {
            var e = ReadEventFile(f.Path);
            if (e == null)
            {
                // A file that cannot be read or parsed is deleted, so it cannot keep coming back
                // in every batch.
                SafeLog("error-report: 队列文件不可读,已丢弃 " + Path.GetFileName(f.Path));
                TryDelete(f.Path);
                continue;
            }
            if (e.Attempts < 6 && e.NextAttemptAt <= now)
            {
                result.Add(new QueueItem { Path = f.Path, Size = f.Size, Event = e });
                if (result.Count >= 20) break; // 每批最多 20 条
            }
        }
        return result;
    }

    private static UploadOutcome PostBatch(string baseUrl, List<QueueItem> batch, TimeSpan? requestTimeout)
    {
        try
        {
            var body = ErrorReportPolicy.BuildBatchBody(
                "windows",
                "0.3.64",
                DeviceMeta.OsVersion(),
                DeviceMeta.DeviceModel(),
                CrashUploader.ReadDeviceId(),
                BuildChannels.Current,
                batch.Select(item => item.Event));
            var target = baseUrl.TrimEnd('/') + "/api/v1/crash/errors";
            var http = NordeLixApi.MakeSession();
            // The timeout is the smaller of the caller's value and 20 s; null means 20 s.
            using var cts = new CancellationTokenSource(requestTimeout is { } t && t < UploadTimeout ? t : UploadTimeout);
            using var req = new HttpRequestMessage(HttpMethod.Post, target)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            // Send is synchronous and blocks the calling thread until the response body has been
            // read or the token fires.
            using var resp = http.Send(req, HttpCompletionOption.ResponseContentRead, cts.Token);
            var text = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
            var http2 = (int)resp.StatusCode;
            // Any non-success status is treated as temporary and backed off; only an explicit
            // stored=false in the reply stops retries.
            if (!resp.IsSuccessStatusCode)
            {
                SafeLog($"error-report: HTTP {http2} {target} → {Truncate(text, 200)}");
                return UploadOutcome.Retry;
            }
            return ParseResponse(text);
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 上传失败 " + ex.GetType().Name + ": " + ex.Message);
            // Timeouts and network errors also count as Retry.
            return UploadOutcome.Retry;
        }
    }

    // 回包判定:stored=false 时不再重试;stored 为 true 或数字且 code 为 0(或无 code)视为成功;
    // 其它情况按暂时失败处理。
    private static UploadOutcome ParseResponse(string text)
    {
        try
        {
            // For example, {"code":0,"data":{"stored":true}} gives Success and
            // {"code":5,"stored":3} gives Retry. {"data":{"stored":false}} gives GiveUp whatever
            // the code, and {"code":0} without stored gives Retry.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing code counts as success and a non-number code as failure. GetInt32 throws
            // for a fractional or out-of-range number, which ends in the catch as Retry.
            var topOk = !root.TryGetProperty("code", out var c) ||
                        (c.ValueKind == JsonValueKind.Number && c.GetInt32() == 0);
            var data = root;
            // stored is looked up inside data when data is an object, otherwise at the top level.
            if (root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                data = d;
            }
            if (data.TryGetProperty("stored", out var s))
            {
                if (s.ValueKind == JsonValueKind.False)
                {
                    var reason = data.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                        ? r.GetString()
                        : "";
                    SafeLog("error-report: 服务端停止接收(stored=false reason=" + reason + "),本地留档不再重试");
                    return UploadOutcome.GiveUp;
                }
                if (s.ValueKind is JsonValueKind.True or JsonValueKind.Number)
                {
                    return topOk ? UploadOutcome.Success : UploadOutcome.Retry;
                }
            }
            SafeLog("error-report: 回包不可用(code=" + codeElText(root) + "),按暂时失败处理 → " + Truncate(text, 160));
            return UploadOutcome.Retry;
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 回包不是 JSON " + ex.GetType().Name + ": " + Truncate(text, 160));
            return UploadOutcome.Retry;
        }
    }

    private static string codeElText(JsonElement root)
    {
        // The numeric code as text for the log line, or "-" when it is absent or not a number.
        return root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number
            ? c.GetInt32().ToString(CultureInfo.InvariantCulture)
            : "-";
    }

    /// <summary>
    /// Raises Attempts and sets the next due time from BackoffMs of the new count. Once Attempts
    /// reaches 6, neither NextBatch nor ScheduleRetry selects the file again, but it stays on disk.
    /// </summary>
    private static void Fail(QueueItem item)
    {
        item.Event.Attempts++;
        item.Event.NextAttemptAt = CrashReporter.NowMs() + ErrorReportPolicy.BackoffMs(item.Event.Attempts);
        WriteEventFile(item.Path, item.Event);
        SafeLog($"error-report: 第 {item.Event.Attempts} 次上传失败,留档下次再传 {item.Event.ClientReportId}");
    }

    private static void GiveUp(QueueItem item)
    {
        item.Event.Attempts = 6; // 标为已达重试上限,不再上传(本地文件保留)
        WriteEventFile(item.Path, item.Event);
    }

    // 进入新小时时重置计数,并清除旧的错误风暴记录
    private static void RollHourLocked(long now)
    {
        // The counters reset only when HourBucket differs from the stored bucket, so within one
        // hour this returns at once.
        var bucket = ErrorReportPolicy.HourBucket(now);
        if (bucket == _hourBucket) return;
        _hourBucket = bucket;
        _hourEvents = 0;
        _hourBatches = 0;
        var currentStorm = "storm:" + bucket.ToString(CultureInfo.InvariantCulture);
        // Only storm entries from earlier buckets are removed; ordinary dedupe entries expire
        // through PruneDedupeLocked. ToList copies the keys because the dictionary changes inside
        // the loop.
        foreach (var key in Dedupe.Keys.Where(k => k.StartsWith("storm:", StringComparison.Ordinal) && k != currentStorm).ToList())
        {
            Dedupe.Remove(key);
        }
    }

    private static bool HourlyBatchLimitReached(long now)
    {
        lock (Gate)
        {
            // Rolls first, so a new hour starts with zero batches even when no report has arrived
            // to roll it.
            RollHourLocked(now);
            return _hourBatches >= ErrorReportPolicy.HourlyMaxBatches;
        }
    }

    private static void CountBatch(long now)
    {
        lock (Gate)
        {
            RollHourLocked(now);
            _hourBatches++;
        }
    }

    private static void BumpStormLocked(long now)
    {
        // The first over-limit report in a bucket writes one storm file. Each later one only
        // raises its count, written back under the same 5-second throttle as ordinary repeats.
        var stormFingerprint = "storm:" + ErrorReportPolicy.HourBucket(now).ToString(CultureInfo.InvariantCulture);
        if (Dedupe.TryGetValue(stormFingerprint, out var entry))
        {
            entry.Count = Math.Min(entry.Count + 1, 10000);
            if (now - entry.LastPersistMs >= DedupePersistIntervalMs)
            {
                entry.LastPersistMs = now;
                PersistCountLocked(entry);
            }
            return;
        }
        // The storm event has a fixed message and page, so its computed Fingerprint is the same
        // every hour. The table key is therefore the bucket string, and _hourEvents is not raised
        // for this record.
        var storm = new ErrorEvent
        {
            ClientReportId = Guid.NewGuid().ToString("D"),
            OccurredAt = now,
            Kind = "error",
            Category = ErrorCategories.Other,
            ExceptionType = StormType,
            Message = $"错误风暴:单端每小时 {60} 条报错上限已到," +
                      "本小时后续报错只计数不再逐条入队",
            Page = "error-storm",
            Context = new Dictionary<string, string>
            {
                ["limit"] = 60.ToString(CultureInfo.InvariantCulture)
            }
        };
        ApplySession(storm, CrashReporter.CurrentSessionSnapshot(), now);
        storm.Fingerprint = ErrorReportPolicy.Fingerprint("windows", storm.Category, storm.ExceptionType, storm.Message, storm.Stack, storm.Page);
        ErrorReportPolicy.ClipForWire(storm);
        var dedupeEntry = new DedupeEntry { FirstMs = now, Count = 1, LastPersistMs = now };
        var target = Path.Combine(Root, storm.ClientReportId + ".json");
        dedupeEntry.FilePath = WriteEventFileLocked(target, storm) ? target : "";
        Dedupe[stormFingerprint] = dedupeEntry;
        EnforceQueueLimitsLocked();
        SafeLog($"error-report: 已达小时上限({60})," +
                $"改记错误风暴聚合 {storm.ClientReportId}");
    }

    /// <summary>
    /// Drops ordinary entries whose window has passed, so the table holds only recent fingerprints.
    /// Storm entries are skipped here and removed by RollHourLocked.
    /// </summary>
    private static void PruneDedupeLocked(long now)
    {
        if (Dedupe.Count == 0) return;
        List<string>? stale = null;
        foreach (var kv in Dedupe)
        {
            if (!kv.Key.StartsWith("storm:", StringComparison.Ordinal) && !ErrorReportPolicy.IsDuplicate(kv.Value.FirstMs, now))
            {
                (stale ??= new List<string>()).Add(kv.Key);
            }
        }
        if (stale == null) return;
        foreach (var key in stale) Dedupe.Remove(key);
    }

    // 把内存中的重复次数写回对应的队列文件
    private static void PersistCountLocked(DedupeEntry entry)
    {
        // An empty path means the write failed or the file was dropped, so there is nothing to
        // update.
        if (string.IsNullOrEmpty(entry.FilePath)) return;
        try
        {
            if (!File.Exists(entry.FilePath))
            {
                // The file was uploaded or dropped, so later write-backs skip it and the extra
                // count is not stored.
                entry.FilePath = "";
                return;
            }
            var e = ReadEventFile(entry.FilePath);
            if (e == null) return;
            // Max keeps the stored count from going down.
            e.EventCount = Math.Max(e.EventCount, entry.Count);
            WriteEventFile(entry.FilePath, e);
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 回写事件次数失败 " + ex.Message);
        }
    }

    /// <summary>
    /// 队列中待上传的报错条数。
    /// </summary>
    public static int CountPending()
    {
        try
        {
            lock (Gate)
            {
                // Counts every .json file, including ones marked as given up; any error gives 0.
                return ListQueueFilesLocked().Count;
            }
        }
        catch (Exception)
        {
            return 0;
        }
    }

    // ---- 本地队列文件 ----

    private static List<QueueItem> ListQueueFiles()
    {
        lock (Gate)
        {
            return ListQueueFilesLocked();
        }
    }

    /// <summary>
    /// Lists only *.json files, so in-progress .tmp files are never queued. The list is sorted
    /// oldest first by last write time, and a file whose time cannot be read sorts first as
    /// DateTime.MinValue. Event is left empty.
    /// </summary>
    private static List<QueueItem> ListQueueFilesLocked()
    {
        var result = new List<QueueItem>();
        try
        {
            if (!Directory.Exists(Root)) return result;
            foreach (var path in Directory.EnumerateFiles(Root, "*.json"))
            {
                try
                {
                    var info = new FileInfo(path);
                    result.Add(new QueueItem { Path = path, Size = info.Length });
                }
                catch (Exception) { /* ignore */ }
            }
            result.Sort((a, b) => FileTimeUtc(a.Path).CompareTo(FileTimeUtc(b.Path)));
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 列队列失败 " + ex.Message);
        }
        return result;
    }

    private static DateTime FileTimeUtc(string path)
    {
        try
        {
            return File.GetLastWriteTimeUtc(path);
        }
        catch (Exception)
        {
            return DateTime.MinValue;
        }
    }

    private static ErrorEvent? ReadEventFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Returns null for a missing, unreadable or malformed file, and also for a file whose
            // JSON is null; callers treat null as unusable.
            return JsonSerializer.Deserialize<ErrorEvent>(File.ReadAllText(path), JsonOpts);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes to a sibling .tmp file and then moves it over the target, so a reader never sees
    /// half-written JSON. Returns false instead of throwing; a leftover .tmp is removed after 10
    /// minutes by CleanStaleTempFilesLocked.
    /// </summary>
    private static bool WriteEventFileLocked(string path, ErrorEvent report)
    {
        try
        {
            Directory.CreateDirectory(Root);
            var content = JsonSerializer.Serialize(report, JsonOpts);
            var tmp = path + ".tmp";
            // UTF-8 without a byte order mark.
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 写队列文件失败 " + Path.GetFileName(path) + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Locked wrapper for the upload paths, which do not already hold Gate.
    /// </summary>
    private static void WriteEventFile(string path, ErrorEvent report)
    {
        try
        {
            lock (Gate)
            {
                WriteEventFileLocked(path, report);
            }
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 回写队列文件失败 " + ex.Message);
        }
    }

    // 队列超限时从最旧的文件开始丢弃
    private static void EnforceQueueLimitsLocked()
    {
        try
        {
            CleanStaleTempFilesLocked();
            var files = ListQueueFilesLocked();
            var bytes = files.Sum(f => f.Size);
            // Drops the oldest file one at a time until ExceedsQueueLimits is false for the
            // remaining count and byte total. For example, dropping a 2048-byte file lowers the
            // total by 2048 before the next check.
            while (files.Count > 0 && ErrorReportPolicy.ExceedsQueueLimits(files.Count, bytes))
            {
                var oldest = files[0];
                SafeLog($"error-report: 队列超限({files.Count} 条/{bytes} 字节),丢弃最旧 {Path.GetFileName(oldest.Path)}");
                TryDelete(oldest.Path);
                // Dedupe entries pointing at the dropped file lose their path, so count
                // write-backs skip it; paths are compared case-insensitively.
                foreach (var entry in Dedupe.Values)
                {
                    if (string.Equals(entry.FilePath, oldest.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        entry.FilePath = "";
                    }
                }
                files.RemoveAt(0);
                bytes -= oldest.Size;
            }
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 队列清理失败 " + ex.Message);
        }
    }

    private static void CleanStaleTempFilesLocked()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            // The ten-minute grace keeps the temp file of a write still in progress from being
            // deleted.
            var cutoff = DateTime.UtcNow.AddMinutes(-10);
            foreach (var tmp in Directory.EnumerateFiles(Root, "*.tmp"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(tmp) >= cutoff) continue;
                    File.Delete(tmp);
                }
                catch (Exception) { /* ignore */ }
            }
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 清理临时文件失败 " + ex.Message);
        }
    }

    /// <summary>
    /// 报错上报全链自检:入队一条带 errorTest 的报错并立即上传。
    /// 返回:0=全部上传完成,1=入队失败、仍有未上传或自检异常。
    /// </summary>
    public static int RunSelfTest(string kind)
    {
        // Null becomes empty, and the kind is trimmed and lowercased, so " Exception " also takes
        // the exception path.
        var k = (kind ?? "").Trim().ToLowerInvariant();
        try
        {
            if (k == "exception")
            {
                ReportError("other", "errorTest: 自检用报错(异常)", new InvalidOperationException("errorTest: 自检用异常对象"),
                    page: "selftest", context: new Dictionary<string, string> { ["errorTest"] = k });
            }
            else
            {
                ReportErrorText("other", "errorTest", "errorTest: 自检用报错(" + k + ")",
                    page: "selftest", context: new Dictionary<string, string> { ["errorTest"] = k });
            }
            // Counts every queue file, so files left from earlier reports count here too; a repeat
            // inside the dedupe window writes no new file.
            var queued = CountPending();
            if (queued == 0)
            {
                SafeLog($"errorTest: kind={k} 入队失败(dir={Root})");
                return 1;
            }
            // Calls UploadAll for up to 35 s with 500 ms pauses until no file is left. A file held
            // back by backoff, the hourly batch limit or a given-up mark keeps pending above 0 and
            // the result at 1.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(35);
            var sent = 0;
            while (DateTime.UtcNow < deadline)
            {
                sent += UploadAll(ResolveBase(null), TimeSpan.FromSeconds(10));
                if (CountPending() == 0) break;
                Thread.Sleep(500);
            }
            var pending = CountPending();
            SafeLog($"errorTest: kind={k} queued={queued} uploaded={sent} pending={pending} dir={Root}");
            return pending == 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            SafeLog("errorTest: 自检异常 " + ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
    }

    // ---- IO ----

    private static void TryDelete(string path)
    {
        try
        {
            // A missing file is ignored; other delete errors are logged and the file stays.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            SafeLog("error-report: 删除队列文件失败 " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    private static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // For example, a 250-character text with max 200 becomes its first 200 characters plus an
        // ellipsis.
        return text.Length > max ? text.Substring(0, max) + "…" : text;
    }

    /// <summary>
    /// Logging failures are swallowed, so diagnostics cannot throw out of the reporter.
    /// </summary>
    private static void SafeLog(string message)
    {
        try
        {
            NordeLixLog.D(message);
        }
        catch (Exception) { /* ignore */ }
    }
}
