/*
 * Client update: asks the business server whether a newer Windows build exists, decides what the
 * user is offered (forced or optional, in-app download or manual page), downloads the package with
 * progress and checks its size and SHA-256. The latest state is kept as an AppUpdateSnapshot and
 * every change raises Changed. RunSelfCheck runs the decision, version and package checks on fixed
 * inputs and logs each result. The windows that show all this are in AppUpdateManualWindow.cs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NordeLix;

namespace BrivoDor;

public static partial class AppUpdate
{
    public const string CheckPath = "/api/v1/app/update/check";

    public static event Action? Changed;

    public static AppUpdateSnapshot? Snapshot { get; private set; }

    /// <summary>True once the check at start has finished, whatever its outcome.</summary>
    public static bool CheckCompleted { get; private set; }

    /// <summary>A forced update is known and not yet installed: joining and opening rooms wait for it.</summary>
    public static bool IsForceBlocking => Snapshot?.Payload is { HasUpdate: true, Force: true };

    public static AppUpdateAction Decide(AppUpdatePayload payload, AppUpdatePhase phase)
    {
        if (!payload.HasUpdate || (phase == AppUpdatePhase.Dismissed && !payload.Force)) return AppUpdateAction.None;
        bool manual = payload.InAppUpdateBlocked || payload.PackageUrl.Trim().Length == 0;
        if (payload.Force)
            return manual ? AppUpdateAction.ForceManual
                : phase == AppUpdatePhase.Downloaded ? AppUpdateAction.ForceReady : AppUpdateAction.ForceDownload;
        return manual ? AppUpdateAction.OptionalManual
            : phase == AppUpdatePhase.Downloaded ? AppUpdateAction.OptionalReady : AppUpdateAction.OptionalDownload;
    }

    /// <summary>Dotted numeric versions, segment by segment; a missing or non-numeric segment counts as 0.</summary>
    public static int CompareVersions(string? a, string? b)
    {
        var x = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
        var y = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long.TryParse(i < x.Length ? x[i] : "0", out var xi);
            long.TryParse(i < y.Length ? y[i] : "0", out var yi);
            if (xi != yi) return xi.CompareTo(yi);
        }
        return 0;
    }

    /// <summary>HasUpdate needs both the server's flag and a latest version above the current one.</summary>
    public static AppUpdatePayload ParsePayload(JsonElement d, string currentVersion)
    {
        var latest = JsonHelp.Str(d, "latestVersion");
        return new AppUpdatePayload(
            JsonHelp.Str(d, "platform") is { Length: > 0 } p ? p : "windows", currentVersion, latest,
            JsonHelp.Bool(d, "hasUpdate") && CompareVersions(latest, currentVersion) > 0,
            JsonHelp.Str(d, "updateType"), JsonHelp.Bool(d, "force"), JsonHelp.Str(d, "downloadUrl"),
            JsonHelp.Str(d, "packageUrl"), JsonHelp.Str(d, "fileName"), JsonHelp.Long(d, "sizeBytes"),
            JsonHelp.Str(d, "sha256"), JsonHelp.Str(d, "releaseNotes"), JsonHelp.Long(d, "publishedAt"),
            JsonHelp.Str(d, "source"), JsonHelp.Bool(d, "inAppUpdateBlocked"), JsonHelp.Str(d, "blockedNotice"));
    }

    public static async Task<AppUpdatePayload> CheckAsync(CancellationToken ct = default)
    {
        using var doc = await Meeting.MeetingApi.PostAsync(CheckPath, null,
            new { platform = "windows", version = KeyCenter.AppVersion }, ct);
        var payload = ParsePayload(doc.RootElement, KeyCenter.AppVersion);
        Publish(payload, AppUpdatePhase.Idle);
        return payload;
    }

    /// <summary>Downloads the package into dir; a size or SHA-256 mismatch deletes the file and fails.</summary>
    public static async Task<AppUpdateResult> DownloadAsync(AppUpdatePayload payload, string dir,
        IProgress<AppUpdateProgress>? progress = null, CancellationToken ct = default)
    {
        var url = payload.PackageUrl.Trim();
        if (url.StartsWith('/')) url = Meeting.MeetingApi.BaseUrl + url;
        var name = Path.GetFileName(payload.FileName.Trim());
        var path = Path.Combine(dir, name.Length > 0 ? name : "update-" + payload.LatestVersion + ".exe");
        Publish(payload, AppUpdatePhase.Downloading);
        try
        {
            Directory.CreateDirectory(dir);
            using var resp = await NordeLixApi.MakeSession().GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? payload.SizeBytes;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(path))
            {
                var buf = new byte[81920];
                long received = 0;
                for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    received += n;
                    progress?.Report(new AppUpdateProgress(received, total));
                }
            }
            var error = VerifyPackage(path, payload.SizeBytes, payload.Sha256);
            if (error != null)
            {
                File.Delete(path);
                Publish(payload, AppUpdatePhase.Idle, error: error);
                return AppUpdateResult.Fail(error);
            }
            Publish(payload, AppUpdatePhase.Downloaded, path);
            return AppUpdateResult.Success(path);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("app-update: 下载失败 " + ex.Message);
            Publish(payload, AppUpdatePhase.Idle, error: ex.Message);
            return AppUpdateResult.Fail("更新包下载失败:" + ex.Message);
        }
    }

    /// <summary>Null when the file matches; an expected size of 0 or a blank hash is not checked.</summary>
    public static string? VerifyPackage(string path, long sizeBytes, string sha256)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length == 0) return "更新包为空";
        if (sizeBytes > 0 && info.Length != sizeBytes) return $"更新包大小不符({info.Length}/{sizeBytes})";
        if (string.IsNullOrWhiteSpace(sha256)) return null;
        using var fs = File.OpenRead(path);
        var actual = Convert.ToHexString(SHA256.HashData(fs));
        return string.Equals(actual, sha256.Trim(), StringComparison.OrdinalIgnoreCase) ? null : "更新包校验失败";
    }

    private static void Publish(AppUpdatePayload payload, AppUpdatePhase phase, string? packagePath = null, string? error = null)
    {
        Snapshot = new AppUpdateSnapshot(payload, phase, phase == AppUpdatePhase.Downloaded ? 1 : 0, 0, payload.SizeBytes,
            packagePath, error);
        Changed?.Invoke();
    }

    private static void MarkCheckCompleted()
    {
        CheckCompleted = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// 自检:决策表、版本比较、负载解析与更新包校验。逐项输出 "app-update self-check" 日志,
    /// 全部通过返回 0,否则返回 1。
    /// </summary>
    public static int RunSelfCheck()
    {
        int failures = 0, total = 0;
        void Check(string name, bool ok)
        {
            total++;
            if (!ok) failures++;
            NordeLixLog.D($"app-update self-check {(ok ? "OK" : "FAIL")}: {name}");
        }

        using var doc = JsonDocument.Parse("""
            {"hasUpdate":true,"latestVersion":"0.4.0","force":true,"packageUrl":"/pkg/a.exe","sizeBytes":3,
             "sha256":"BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"}
            """);
        var p = ParsePayload(doc.RootElement, "0.3.64");
        Check("解析:新版本 + 强制", p.HasUpdate && p.Force && p.Platform == "windows");
        Check("同版本不算更新", !ParsePayload(doc.RootElement, "0.4").HasUpdate);
        Check("版本比较 0.3.64 < 0.4.0", CompareVersions("0.3.64", "0.4.0") < 0);
        Check("版本比较 v1.2 = 1.2.0", CompareVersions("v1.2", "1.2.0") == 0);
        Check("版本比较 1.10 > 1.9", CompareVersions("1.10", "1.9") > 0);
        Check("强制 → 下载", Decide(p, AppUpdatePhase.Idle) == AppUpdateAction.ForceDownload);
        Check("强制已下载 → 安装", Decide(p, AppUpdatePhase.Downloaded) == AppUpdateAction.ForceReady);
        Check("强制不可忽略", Decide(p, AppUpdatePhase.Dismissed) == AppUpdateAction.ForceDownload);
        Check("禁用应用内更新 → 手动", Decide(p with { InAppUpdateBlocked = true }, AppUpdatePhase.Idle) == AppUpdateAction.ForceManual);
        var optional = p with { Force = false };
        Check("可选 → 下载", Decide(optional, AppUpdatePhase.Idle) == AppUpdateAction.OptionalDownload);
        Check("可选无包 → 手动", Decide(optional with { PackageUrl = "" }, AppUpdatePhase.Idle) == AppUpdateAction.OptionalManual);
        Check("可选已忽略 → 无", Decide(optional, AppUpdatePhase.Dismissed) == AppUpdateAction.None);
        Check("无更新 → 无", Decide(p with { HasUpdate = false }, AppUpdatePhase.Idle) == AppUpdateAction.None);

        var file = Path.Combine(Path.GetTempPath(), "app-update-self-check-" + Environment.ProcessId + ".bin");
        try
        {
            File.WriteAllText(file, "abc");
            Check("校验通过", VerifyPackage(file, p.SizeBytes, p.Sha256) == null);
            Check("大小不符", VerifyPackage(file, 4, p.Sha256) != null);
            Check("哈希不符", VerifyPackage(file, 3, new string('0', 64)) != null);
        }
        finally
        {
            File.Delete(file);
        }

        NordeLixLog.D($"app-update self-check: {total - failures}/{total} passed");
        return failures == 0 ? 0 : 1;
    }
}
