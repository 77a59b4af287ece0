/*
 * Keeps crash reports in a local queue, one directory per report under the app's
 * LocalApplicationData crash folder, and uploads them from a separate background process. The main
 * process only starts that process through LaunchUploadProcess and does not wait for it.
 * RunUploadProcess checks consent, trims the queue with EnforceQueueLimits, then gives UploadAll a
 * time budget. UploadAll walks the directories oldest first and hands each eligible report to
 * UploadOne. UploadOne sends a create request, then the dump if there is one, and deletes the
 * directory on success. On failure, Fail or GiveUp writes back the retry state that later runs
 * read to decide whether to skip the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Win32;

namespace BrivoDor;

/// <summary>
/// Windows 端「崩溃上报 + 独立上传进程」。
///
/// 关键设计:
/// 1. 上传跑在 <b>独立进程</b>（--upload-crashes）,由主进程拉起,主进程不等它。
///    dump 这种慢传输不占用主进程。
/// 2. 报告落盘在本地队列里,上传失败就留档,按退避时间下次再传。
/// 3. report.json 本地多出来的字段
///    (attempts / nextAttemptAt / serverReportId / dumpUploaded)<b>不发给服务端</b>。
/// </summary>
public static class CrashUploader
{
    /// <summary>本地队列硬上限(用户要求的保守值)。</summary>
    public const int MaxReports = 20;
    /// <summary>
    /// 64 MiB, or 67,108,864 bytes, summed over every file in all report directories; see
    /// EnforceQueueLimits.
    /// </summary>
    public const long MaxTotalBytes = 64L * 1024 * 1024;
    /// <summary>单条报告最多传几次,之后放手(队列 20 份硬上限会兜底,这里只防永久失败)。</summary>
    public const int MaxAttempts = 5;
    /// <summary>带进报告的日志尾部大小。</summary>
    public const int LogTailBytes = 256 * 1024;
    /// <summary>单次 HTTP 不论总大小给一样的上限——卡住的请求不会让进程活过预算。</summary>
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(15);

    /// <summary>发给服务端前要从 report.json 里剔掉的本地字段——新接的字段一律先看这里。</summary>
    private static readonly string[] LocalOnlyFields =
    {
        "attempts",
        "nextAttemptAt",
        "serverReportId",
        "dumpUploaded",
    };

    /// <summary>
    /// Serializes with camelCase names and leaves out null properties, so a report with Dump
    /// cleared carries no dump field. Reading is case-insensitive, so report.json keys match
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // ---- 路径 ----

    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeLix", "crash");

    public static string WerRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NordeLix", "wer");

    public static string SessionPath => Path.Combine(Root, "session.json");
    public static string SessionLockPath => Path.Combine(Root, "session.lock");

    /// <summary>NordeLix 自己的 file 日志:临时目录下的 <c>nordelix-windows.log</c>。崩溃现场 = 最近这一段。</summary>
    public static string LogPath => Path.Combine(Path.GetTempPath(), "nordelix-windows.log");

    /// <summary>
    /// Each report lives in its own subdirectory of Root, holding report.json and, optionally,
    /// dump.dmp.gz.
    /// </summary>
    public static string ReportDir(string clientReportId) => Path.Combine(Root, clientReportId);

    /// <summary>直接读注册表里的 DeviceId,读不到返回空串。</summary>
    public static string ReadDeviceId()
    {
        // Returns an empty string when the key is missing, the value is not a string, or the
        // registry read throws.
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\NordeLix");
            return k?.GetValue("DeviceId") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>日志尾部 256 KB,尽力而为:文件不存在就返回空串——崩溃现场比这个缺失重要得多。</summary>
    public static string ReadLogTail()
    {
        // The whole read is wrapped so that no failure escapes. An error becomes a short marker
        // string instead of an exception.
        try
        {
            var path = LogPath;
            if (!File.Exists(path)) return "";
            // Sharing ReadWrite and Delete lets the tail be read while the logger still has the
            // file open for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Example: a 10,000-byte log gives len 10,000, so the seek lands at the file start and
            // the whole file is read. A 1 MB log gives len 262,144, so only the last 256 KB is
            // read.
            int len = (int)Math.Min(LogTailBytes, fs.Length);
            if (len <= 0) return "";
            // The cut is made by byte count, so it can fall inside a multi-byte UTF-8 character;
            // the decoder turns those leading bytes into a replacement character.
            fs.Seek(-len, SeekOrigin.End);
            var buf = new byte[len];
            int off = 0;
            // Read may return fewer bytes than asked, so it loops until len bytes arrive or the
            // stream reports end.
            while (off < len)
            {
                int n = fs.Read(buf, off, len - off);
                if (n <= 0) break;
                off += n;
            }
            return Encoding.UTF8.GetString(buf, 0, off);
        }
        catch (Exception e) { return $"<读日志尾部失败: {e.Message}>"; }
    }

    /// <summary>上传基址优先级: explicit &gt; 命令行 -crashUploadBase &gt; 环境变量 &gt; 生产域名。</summary>
    public static string ResolveBase(string? explicitBase)
    {
        // The first non-blank value wins: the argument, then the launch option, then the
        // environment variable, then the built-in default.
        var b = !string.IsNullOrWhiteSpace(explicitBase) ? explicitBase
            : !string.IsNullOrWhiteSpace(LaunchArgs.CrashUploadBase) ? LaunchArgs.CrashUploadBase
            : Environment.GetEnvironmentVariable("NORDELIX_CRASH_UPLOAD_BASE");
        if (string.IsNullOrWhiteSpace(b)) return "https://crash-upload.example";
        // Trailing slashes are stripped so that the "/api/v1/..." paths appended later join with
        // exactly one slash.
        return b.Trim().TrimEnd('/');
    }

    // ---- 主进程:拉独立上传进程 ----

    /// <summary>拉起独立上传进程。失败不抛——下次启动会补传。</summary>
    public static void LaunchUploadProcess()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                NordeLix.NordeLixLog.D("crash: 拿不到自身 exe 路径,上传进程未拉起(报告已落盘,下次启动补传)");
                return;
            }
            // UseShellExecute false is required for ArgumentList. ArgumentList quotes each
            // argument on its own, so a base override with spaces survives intact.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("--upload-crashes");
            // The upload base override is forwarded so that the child's ResolveBase picks the same
            // server as this process.
            var baseOverride = LaunchArgs.CrashUploadBase;
            if (!string.IsNullOrWhiteSpace(baseOverride))
            {
                psi.ArgumentList.Add("-crashUploadBase");
                psi.ArgumentList.Add(baseOverride);
            }
            var p = Process.Start(psi);
            NordeLix.NordeLixLog.D($"crash: 上传进程已拉起 pid={p?.Id}");
        }
        catch (Exception e)
        {
            NordeLix.NordeLixLog.D($"crash: 拉起上传进程失败 {e.Message}(报告已落盘,下次启动补传)");
        }
    }

    // ---- 上传进程入口 ----

    /// <summary>独立进程入口:认领 WER dump → 清超限 → 扫队列上传 → 顺带补传报错 → 退出。必须轻量、必须快退。</summary>
    public static void RunUploadProcess(string? explicitBase)
    {
        // Without consent nothing is touched: no dump claiming, no queue trimming, and no upload
        // of crashes or non-fatal errors.
        if (!PrivacyConsentStore.UploadsAllowed)
        {
            NordeLix.NordeLixLog.D($"crash upload: 未同意隐私政策或政策待重新确认,跳过上传 pid={Environment.ProcessId}");
            return;
        }
        var baseUrl = ResolveBase(explicitBase);
        NordeLix.NordeLixLog.D($"crash upload: 独立上传进程 pid={Environment.ProcessId} base={baseUrl}");
        try
        {
            // 防自家积压:先按上限删最旧——别让积压的队列第一件事就是超发。
            CrashReporter.ClaimWerDumps(null);
            // Trimming runs before any upload, so an oversized backlog is cut to 20 reports and 64
            // MiB before the first request goes out.
            EnforceQueueLimits();

            // The budget is checked between reports, not during one. A report started just before
            // the deadline can still run two requests of up to 15 seconds each.
            int done = UploadAll(baseUrl, TimeSpan.FromSeconds(60));
            NordeLix.NordeLixLog.D($"crash upload: 结束(本次成功 {done} 份)");
        }
        catch (Exception e)
        {
            NordeLix.NordeLixLog.D($"crash upload: 上传进程异常 {e.GetType().Name}: {e.Message}");
        }
        // 非致命报错顺着这个进程一并补传。
        try
        {
            // This has its own try block, so an exception in the crash queue does not stop
            // non-fatal error reports from going out.
            int n = ErrorReporter.UploadAll(baseUrl, TimeSpan.FromSeconds(30));
            NordeLix.NordeLixLog.D($"crash upload: 顺带补传非致命报错 {n} 条");
        }
        catch (Exception e)
        {
            NordeLix.NordeLixLog.D($"crash upload: 顺带补传报错异常 {e.GetType().Name}: {e.Message}");
        }
    }

    // ---- 队列遍历 ----

    public static int UploadAll(string baseUrl, TimeSpan budget)
    {
        // Reports come from ReportDirs oldest first, so when the budget runs out, the newest ones
        // are the ones left for the next run.
        var deadline = DateTime.UtcNow + budget;
        int done = 0;
        foreach (var dir in ReportDirs())
        {
            if (DateTime.UtcNow >= deadline)
            {
                NordeLix.NordeLixLog.D("crash upload: 本次预算用完,剩下的留给下次启动");
                break;
            }
            var report = ReadReport(dir);
            if (report == null) continue;
            // GiveUp sets Attempts to MaxAttempts, so a report the server refused is skipped here
            // permanently. It stays on disk until EnforceQueueLimits removes it as the oldest.
            if (report.Attempts >= MaxAttempts) continue; // 已放弃,留着等清理兜底
            // NextAttemptAt is in the same milliseconds unit as CrashReporter.NowMs(); a value of
            // 0 means the report is due now.
            if (report.NextAttemptAt > CrashReporter.NowMs()) continue; // 退避窗口内
            if (UploadOne(dir, report, baseUrl)) done++;
        }
        return done;
    }

    /// <summary>单条上传: create → dump(有才传) → 成功删除;失败回写 attempts + nextAttemptAt 并留档。</summary>
    private static bool UploadOne(string dir, CrashReporter.CrashReport report, string baseUrl)
    {
        var dumpFile = Path.Combine(dir, "dump.dmp.gz");
        // The dump's presence is checked once, before any request. A report without dump.dmp.gz
        // completes after the create request alone.
        bool hasDump = File.Exists(dumpFile);
        try
        {
            // 1) 建报告
            var createBody = BuildRequestBody(report);
            // The body is the report minus its local-only fields. The dump travels only in the
            // second request.
            var createText = Post($"{baseUrl}/api/v1/crash/report",
                new StringContent(createBody, Encoding.UTF8, "application/json"),
                dumpSha256: null, dumpToken: null);
            if (createText == null)
                return Fail(dir, report, "建报告请求失败");
            if (!TryParseCreate(createText, out long reportId, out var dumpToken, out bool dumpStored,
                    out bool stoppedAccepting))
            {
                // A stored=false reply is a deliberate refusal, so the report is marked given-up
                // rather than charged one attempt. Any other unusable reply counts as a normal
                // failure with backoff.
                return stoppedAccepting
                    ? GiveUp(dir, report, "服务端已停止接收崩溃报告(stored=false),留本地不再重试")
                    : Fail(dir, report, $"建报告回包不可用: {Truncate(createText, 200)}");
            }
            // Set before the dump step, so if the dump then fails, Fail persists the server id in
            // report.json along with the new attempt count.
            report.ServerReportId = reportId;

            // 2) dump 独立上传,失败不回滚第 1 步
            if (hasDump && !report.DumpUploaded && !dumpStored)
            {
                // The dump is sent only when the server said it does not already have it. The dump
                // upload needs the token from the create reply.
                if (string.IsNullOrEmpty(dumpToken))
                    return Fail(dir, report, "回包没有 dumpToken,dump 传不了");
                using var fs = File.OpenRead(dumpFile);
                var content = new StreamContent(fs);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The SHA-256 header is added only when the report's dump metadata has a hash; the
                // token header is always present here.
                var dumpResp = Post(
                    $"{baseUrl}/api/v1/crash/report/{reportId}/dump",
                    content,
                    dumpSha256: report.Dump?.Sha256,
                    dumpToken: dumpToken,
                    out int status);
                if (dumpResp == null)
                {
                    // 400/413(dump 坏/过大)是确定性失败——只回写重试对它无济于事,
                    // 丢掉 dump、让报告本身保留,别让一份坏 dump 把整条崩溃拖进死退避。
                    if (status == 400 || status == 413)
                    {
                        // After a 400 or 413, the dump and its metadata are dropped and execution
                        // falls through to the success path. The directory is then deleted as if
                        // the upload were complete.
                        NordeLix.NordeLixLog.D($"crash upload: dump 被服务端拒绝(HTTP {status}),放弃 dump、只传报告 {report.ClientReportId}");
                        report.Dump = null;
                        report.DumpUploaded = false;
                        try { File.Delete(dumpFile); } catch { }
                    }
                    else
                    {
                        return Fail(dir, report, $"dump 上传失败(HTTP {status})");
                    }
                }
                else
                {
                    report.DumpUploaded = true;
                }
            }
        }
        catch (Exception e)
        {
            return Fail(dir, report, $"{e.GetType().Name}: {e.Message}");
        }

        // 3) 成功:写 uploaded 标记 + 删目录
        try
        {
            // The marker is written before the recursive delete. If the delete then fails, the
            // marker stays in the directory with the report.
            File.WriteAllText(Path.Combine(dir, "uploaded"), DateTimeOffset.UtcNow.ToString("O"), new UTF8Encoding(false));
            Directory.Delete(dir, recursive: true);
            NordeLix.NordeLixLog.D($"crash upload: 已上传并清理报告 {report.ClientReportId}");
        }
        catch (Exception e)
        {
            // 删失败也算成功
            NordeLix.NordeLixLog.D($"crash upload: 上传成功但本地清理失败 {e.Message}");
        }
        // Returns true once the server accepted the report, whether or not the local cleanup
        // worked, so UploadAll counts it as done.
        return true;
    }

    private static bool Fail(string dir, CrashReporter.CrashReport report, string reason)
    {
        // Attempts is increased before the backoff is computed, so the first failure gets a delay
        // of 0 and the report is retried on the next run.
        report.Attempts++;
        // BackoffMs example: attempts 2 gives 30,000 << 0 = 30 s, 3 gives 60 s, 4 gives 120 s, 5
        // gives 240 s. From 7 on, the shift passes 600,000 ms and the delay is capped at 10
        // minutes. At 5 attempts, UploadAll stops retrying anyway.
        report.NextAttemptAt = CrashReporter.NowMs() + BackoffMs(report.Attempts);
        try
        {
            var path = Path.Combine(dir, "report.json");
            // Writing to a .tmp file and then moving it over report.json replaces the whole file
            // in one step, so readers see either the old content or the new, never a partial
            // write.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(report, JsonOpts), new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e)
        {
            NordeLix.NordeLixLog.D($"crash upload: 回写 attempts 失败 {e.Message}");
        }
        NordeLix.NordeLixLog.D($"crash upload: 第 {report.Attempts} 次上传失败({reason}),留档下次再传 {report.ClientReportId}");
        return false;
    }

    /// <summary>0 → 30s → 1min → 2min → 4min,上限 10min。</summary>
    private static long BackoffMs(int attempts) =>
        attempts <= 1 ? 0 : Math.Min(30_000L << (attempts - 2), 600_000L);

    private static bool GiveUp(string dir, CrashReporter.CrashReport report, string reason)
    {
        // Forcing Attempts to the maximum is what makes UploadAll skip this report from now on.
        // NextAttemptAt is left unchanged.
        report.Attempts = MaxAttempts;
        try
        {
            var path = Path.Combine(dir, "report.json");
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(report, JsonOpts), new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e)
        {
            NordeLix.NordeLixLog.D($"crash upload: 回写收场状态失败 {e.Message}");
        }
        NordeLix.NordeLixLog.D($"crash upload: {reason} —— 只留本地 {report.ClientReportId}");
        return false;
    }

    // ---- HTTP ----

    private static string? Post(string url, HttpContent content, string? dumpSha256, string? dumpToken)
        => Post(url, content, dumpSha256, dumpToken, out _);

    private static string? Post(string url, HttpContent content, string? dumpSha256, string? dumpToken, out int status)
    {
        // 用 MakeSession 新建的会话;失败靠退避 + 下次启动重来。
        var client = NordeLix.NordeLixApi.MakeSession();
        // Each request gets its own 15-second cancellation, covering both sending and reading the
        // body. A timeout throws, and UploadOne turns that exception into a Fail.
        using var cts = new CancellationTokenSource(UploadTimeout);
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        if (!string.IsNullOrEmpty(dumpSha256)) req.Headers.TryAddWithoutValidation("X-Dump-Sha256", dumpSha256);
        if (!string.IsNullOrEmpty(dumpToken)) req.Headers.TryAddWithoutValidation("X-Dump-Token", dumpToken);
        // The call is synchronous, with ResponseContentRead, so the whole response body is
        // buffered before the status code is checked.
        using var resp = client.Send(req, HttpCompletionOption.ResponseContentRead, cts.Token);
        status = (int)resp.StatusCode;
        var text = resp.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
        // A non-success status returns null but still sets status. UploadOne relies on this to
        // tell 400 and 413 apart from other failures.
        if (!resp.IsSuccessStatusCode)
        {
            NordeLix.NordeLixLog.D($"crash upload: HTTP {status} {url} → {Truncate(text, 200)}");
            return null;
        }
        return text;
    }

    private static string BuildRequestBody(CrashReporter.CrashReport report)
    {
        // The report is first serialized with JsonOpts, so the keys are camelCase. The names in
        // LocalOnlyFields must match those serialized names, or the field is sent to the server.
        var node = JsonSerializer.SerializeToNode(report, JsonOpts)!.AsObject();
        foreach (var f in LocalOnlyFields) node.Remove(f);
        return node.ToJsonString();
    }

    /// <summary>从建报告的响应里取 reportId + dumpToken + dump 是否已在本次创建里存上。
    ///
    /// <list type="bullet">
    ///   <item><c>stored=false</c>:服务端不再接收,报告只留本地、不再重试。</item>
    ///   <item><c>dumpUploaded=true</c>:服务端已存下 dump,不用再传。</item>
    ///   <item><c>dumpUploaded</c> 为 false 或缺失:凭 dumpToken 单独上传 dump。</item>
    /// </list>
    /// </summary>
    private static bool TryParseCreate(string text, out long reportId, out string? dumpToken,
        out bool dumpStored, out bool stoppedAccepting)
    {
        // Every out value is reset first, so on any false return the caller sees reportId 0, no
        // token and both flags false, except stoppedAccepting when it was set.
        reportId = 0;
        dumpToken = null;
        dumpStored = false;
        stoppedAccepting = false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // The expected reply shape is a root object with a "data" object. A missing or
            // non-object "data" counts as unusable.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return false;
            // stored=false 是服务端的正常拒绝,必须和坏响应分开——这条报告服务端不会收,重试没有意义
            if (data.TryGetProperty("stored", out var stored) && stored.ValueKind == JsonValueKind.False)
            {
                // Only a literal false counts as a refusal. A missing "stored" or one of any other
                // type falls through to the normal checks.
                stoppedAccepting = true;
                return false;
            }
            if (!data.TryGetProperty("reportId", out var idEl) || idEl.ValueKind != JsonValueKind.Number)
                return false;
            // GetInt64 throws on a non-integer number such as 1.5; the outer catch then turns that
            // into a false return.
            reportId = idEl.GetInt64();
            if (data.TryGetProperty("dumpToken", out var tokEl) && tokEl.ValueKind == JsonValueKind.String)
                dumpToken = tokEl.GetString();
            // A missing or non-boolean dumpUploaded leaves dumpStored false, which makes UploadOne
            // send the dump itself.
            if (data.TryGetProperty("dumpUploaded", out var duEl)
                && (duEl.ValueKind == JsonValueKind.True || duEl.ValueKind == JsonValueKind.False))
                dumpStored = duEl.GetBoolean();
            // A reportId of 0 or less is treated as unusable, even when the rest of the reply
            // parsed.
            return reportId > 0;
        }
        catch { return false; }
    }

    // ---- 本地队列管理 ----

    /// <summary>超 20 份或超 64 MB 就删最旧的——本地诊断材料不是唯一事实来源,丢最旧的可接受。</summary>
    public static void EnforceQueueLimits()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            var dirs = ReportDirs();
            // Directories without a readable report.json are counted too, so leftover or broken
            // directories also use up the limits.
            long total = dirs.Sum(DirectorySize);
            // Example: with 22 directories under 64 MiB, the two oldest are removed and 20 remain.
            // A single directory larger than 64 MiB is removed as well.
            while (dirs.Count > 0 && (dirs.Count > MaxReports || total > MaxTotalBytes))
            {
                var oldest = dirs[0];
                // The size is measured before the delete. The entry is dropped from the list and
                // its size subtracted even if TryDeleteDirectory fails, so the loop always ends.
                var size = DirectorySize(oldest);
                NordeLix.NordeLixLog.D($"crash: 队列超限({dirs.Count} 份/{total} 字节),丢弃最旧报告 {Path.GetFileName(oldest)}");
                TryDeleteDirectory(oldest);
                dirs.RemoveAt(0);
                total -= size;
            }
        }
        catch (Exception e)
        {
            NordeLix.NordeLixLog.D($"crash: 清理队列失败 {e.Message}");
        }
    }

    /// <summary>报告目录按 report.json 里的 occurredAt 升序(旧→新)。</summary>
    private static List<string> ReportDirs()
    {
        // Pairs each directory with a millisecond timestamp for sorting. Both sources below are
        // Unix milliseconds, so they compare directly.
        var list = new List<(long Time, string Dir)>();
        if (!Directory.Exists(Root)) return new List<string>();
        foreach (var dir in Directory.EnumerateDirectories(Root))
        {
            long t;
            try
            {
                var r = ReadReport(dir);
                t = r?.OccurredAt ?? 0;
                // If occurredAt is missing, zero, or report.json cannot be read, the directory's
                // last-write time stands in. The directory is skipped only when that call throws
                // too.
                if (t <= 0) t = new DateTimeOffset(File.GetLastWriteTimeUtc(dir)).ToUnixTimeMilliseconds();
            }
            catch { continue; }
            list.Add((t, dir));
        }
        // OrderBy is a stable sort, so directories with equal times keep their enumeration order.
        return list.OrderBy(x => x.Time).Select(x => x.Dir).ToList();
    }

    private static CrashReporter.CrashReport? ReadReport(string dir)
    {
        try
        {
            var path = Path.Combine(dir, "report.json");
            if (!File.Exists(path)) return null;
            // Returns null for a missing file, bad JSON or an I/O error, and logs the read
            // failures. Callers treat null as "skip this directory".
            return JsonSerializer.Deserialize<CrashReporter.CrashReport>(File.ReadAllText(path), JsonOpts);
        }
        catch (Exception e)
        {
            NordeLix.NordeLixLog.D($"crash: 读报告失败 {Path.GetFileName(dir)}: {e.Message}");
            return null;
        }
    }

    private static long DirectorySize(string dir)
    {
        try
        {
            // All files in all subdirectories are summed. Any enumeration error makes the whole
            // directory count as 0 bytes.
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { return 0; }
    }

    private static void TryDeleteDirectory(string dir)
    {
        try { Directory.Delete(dir, recursive: true); }
        catch (Exception e) { NordeLix.NordeLixLog.D($"crash: 删除报告目录失败 {Path.GetFileName(dir)}: {e.Message}"); }
    }

    /// <summary>
    /// Example: with max 200, a 250-character string becomes its first 200 characters plus "…", 201
    /// characters in all.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
