/*
 * Keeps a local copy of the classroom background image in step with the server. FetchMetaAsync
 * asks the API for the current url and version and returns null on any failure. Its result goes to
 * EnsureAsync, which compares that version with the text saved beside the cached image and
 * downloads only when they differ or there is no usable cache. The download is capped in size and
 * checked by hash when the version is a 64-digit hex SHA-256. It is written to a temp file and
 * moved over the cache, and the version file is written last. Any failure leaves the existing
 * cache untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 课堂页面背景图(host-background.jpg)的可更新缓存.
///   1. 查 /api/v1/classroom/background, 拿到当前 {url, version};
///   2. 版本一样 → 沿用上次缓存的图 (%LOCALAPPDATA%\NordeLix\classroom-background\host-background.jpg);
///   3. 版本变了 → 下载 → 大小 / SHA256 校验 → 原子写入缓存;
///   4. 任何失败 → 不动旧缓存, 由调用方用缓存或随包图继续.
/// </summary>
public static class ClassroomBackgroundStore
{
    private static string BaseUrl => Meeting.MeetingApi.BaseUrl;

    /// <summary>
    /// Per-user local application data folder, created on demand by EnsureAsync before the first
    /// write.
    /// </summary>
    public static string CacheDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NordeLix", "classroom-background");

    public static string CachePath { get; } = Path.Combine(CacheDir, "host-background.jpg");
    /// <summary>
    /// Sidecar text file holding the version of the image now in CachePath; EnsureAsync compares
    /// against it to decide whether to download.
    /// </summary>
    public static string VersionPath { get; } = CachePath + ".version";

    /// <summary>
    /// Cap of 8,388,608 bytes, enforced on the declared Content-Length and again on the bytes
    /// actually read.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// One token per request, so the 10 seconds cover the headers and the whole body read or
    /// download, not just the connection.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>查线上图片地址 + 版本号. 任何失败都返回 null (调用方用缓存或包内图).</summary>
    public static async Task<ClassroomBackgroundMeta?> FetchMetaAsync()
    {
        try
        {
            var http = NordeLixApi.MakeSession();
            // A timeout cancels the read with an exception, which the catch below turns into null.
            using var cts = new CancellationTokenSource(Timeout);
            using var resp = await http.GetAsync(BaseUrl.TrimEnd('/') + "/api/v1/classroom/background", HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token).ConfigureAwait(false);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing or non-integer "code" is accepted; only an integer other than 0 rejects
            // the response.
            if (root.TryGetProperty("code", out var code) && code.TryGetInt32(out var c) && c != 0) return null;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;

            // GetString throws if url is present but not a JSON string; the catch then returns
            // null.
            string? url = data.TryGetProperty("url", out var u) ? u.GetString()?.Trim() : null;
            string? version = data.TryGetProperty("version", out var v) ? v.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(version)) return null;
            return new ClassroomBackgroundMeta(AbsoluteUrl(url), version);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("classroom background: 元数据获取失败(沿用缓存/随包图): " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 确保本地缓存是 <paramref name="meta"/> 描述的版本. 返回 true = 本次新下载并写入了缓存;
    /// 缓存已是这个版本时不下载, 返回 false.
    /// version 是 SHA256 时会校验下载内容.
    /// 任何一步失败都不动旧缓存, 返回 false (调用方回退到旧缓存 / 包内图).
    /// </summary>
    public static async Task<bool> EnsureAsync(ClassroomBackgroundMeta? meta)
    {
        if (meta is null || string.IsNullOrWhiteSpace(meta.Url)) return false;
        string version = (meta.Version ?? "").Trim();
        // The random suffix gives each call its own temp file, so overlapping calls never write
        // the same partial file; finally removes it whatever happens.
        string temp = CachePath + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            // Skips only when the version is non-empty, a non-empty cache file exists and the
            // saved version matches ignoring case; an empty version therefore always re-downloads.
            if (version.Length > 0 && File.Exists(CachePath)
                && new FileInfo(CachePath).Length > 0
                && string.Equals(ReadVersion(), version, StringComparison.OrdinalIgnoreCase))
                return false;   // 缓存已经是这版了

            Directory.CreateDirectory(CacheDir);
            byte[]? payload = await DownloadAsync(AbsoluteUrl(meta.Url)).ConfigureAwait(false);
            // DownloadAsync already returns null past the cap; this also rejects an empty body.
            if (payload is null || payload.Length == 0 || payload.Length > MaxBytes) return false;

            // Other version strings are opaque labels and get no content check.
            if (IsSha256(version))
            {
                // ToHexString yields uppercase hex, so the comparison ignores case to accept
                // lowercase versions.
                string actual = Convert.ToHexString(SHA256.HashData(payload));
                if (!string.Equals(actual, version, StringComparison.OrdinalIgnoreCase))
                {
                    NordeLixLog.D($"classroom background: 校验失败(期望 {version},实际 {actual})");
                    return false;
                }
            }

            await File.WriteAllBytesAsync(temp, payload).ConfigureAwait(false);
            // The image is replaced before the version file; if the version write then fails, the
            // stale version causes a fresh download next time rather than a wrong match.
            File.Move(temp, CachePath, overwrite: true);   // 原子: 要么旧图要么新图, 绝不半截
            if (version.Length > 0) await File.WriteAllTextAsync(VersionPath, version).ConfigureAwait(false);
            NordeLixLog.D($"classroom background: 已更新 {CachePath} (version={version}, {payload.Length} bytes)");
            return true;
        }
        catch (Exception ex)
        {
            NordeLixLog.D("classroom background: 更新失败(沿用缓存/随包图): " + ex.Message);
            return false;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the method's result.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Exceptions here, including timeout cancellation, are not caught locally; EnsureAsync's catch
    /// handles them.
    /// </summary>
    private static async Task<byte[]?> DownloadAsync(string url)
    {
        var http = NordeLixApi.MakeSession();
        using var cts = new CancellationTokenSource(Timeout);
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        long? length = resp.Content.Headers.ContentLength;
        // A Content-Length above the cap is refused before any body is read; a missing header
        // leaves length null and passes.
        if (length is > MaxBytes) return null;
        await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
        // Preallocates from Content-Length up to the cap, or from zero when the header is absent;
        // the int cast cannot overflow after Math.Min.
        using var ms = new MemoryStream(checked((int)Math.Min(length ?? 0, MaxBytes)));
        var buffer = new byte[81920];
        while (true)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cts.Token).ConfigureAwait(false);
            if (n <= 0) break;
            // Checked per chunk because the header can be absent or understate the body; the
            // transfer stops as soon as the cap would be crossed.
            if (ms.Length + n > MaxBytes) return null;
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>URL 可能是相对路径, 补上服务地址.</summary>
    private static string AbsoluteUrl(string url)
        => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? url : BaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');

    private static string ReadVersion()
    {
        // An unreadable or missing file yields "", which never equals a non-empty version and so
        // forces a download.
        try { return File.Exists(VersionPath) ? File.ReadAllText(VersionPath).Trim() : ""; }
        catch { return ""; }
    }

    private static bool IsSha256(string value)
        => value.Length == 64 && value.All(char.IsAsciiHexDigit);
}

/// <summary>线上页面背景资产的描述: 只有地址和版本号, 版本号一样就不重新下载.</summary>
public sealed record ClassroomBackgroundMeta(string Url, string Version);
