using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BrivoDor.Tests.Support;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace BrivoDor.Tests.App;

// Crash and error upload against the in-process server, the consent gate in front of it, and QR
// decoding from an image file. The tests share process-wide consent and queue state, so they stay in
// one class (run one at a time). NORDELIX_CRASH_UPLOAD_BASE points the uploads' own retries here too.
public class CrashReportingTests
{
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static LocalBizServer Serve(List<BizRequest> seen, Func<BizRequest, object> handler)
    {
        var server = new LocalBizServer(r => { lock (seen) seen.Add(r); return handler(r); });
        Environment.SetEnvironmentVariable("NORDELIX_CRASH_UPLOAD_BASE", server.Url);
        return server;
    }

    // As App.OnStartup does for a run given -crashUploadBase; reset so later code meets the gate again.
    private static void AsUploadRun(Action run)
    {
        PrivacyConsentStore.SelfTestBypass = true;
        try { run(); }
        finally { PrivacyConsentStore.SelfTestBypass = false; }
    }

    private static string WriteWerDump(byte[] raw)
    {
        Directory.CreateDirectory(CrashUploader.WerRoot);
        var path = Path.Combine(CrashUploader.WerRoot, "test-" + Guid.NewGuid().ToString("N") + ".dmp");
        File.WriteAllBytes(path, raw);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-1));
        return path;
    }

    [Fact]
    public void UploadRunClaimsTheSystemDumpAndSendsQueuedErrors()
    {
        var seen = new List<BizRequest>();
        using var server = Serve(seen, r => r.Path switch
        {
            "/api/v1/crash/report" => LocalBizServer.Ok(new { reportId = 7, dumpToken = "tok" }),
            "/api/v1/crash/report/7/dump" => LocalBizServer.Ok(new { }),
            "/api/v1/crash/errors" => LocalBizServer.Ok(new { stored = true }),
            _ => new LocalBizServer.Status(404),
        });
        var raw = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        var wer = WriteWerDump(raw);
        ErrorReporter.ReportErrorText("network", "upload probe", "socket closed", "tests");

        AsUploadRun(() => CrashUploader.RunUploadProcess(server.Url));

        Assert.False(File.Exists(wer));
        var create = seen.Single(r => r.Path == "/api/v1/crash/report");
        Assert.Equal("native", create.Body.GetProperty("kind").GetString());
        Assert.Equal(Path.GetFileName(wer), create.Body.GetProperty("context").GetProperty("werDump").GetString());
        Assert.False(create.Body.TryGetProperty("attempts", out _));
        Assert.False(create.Body.TryGetProperty("dumpUploaded", out _));
        Assert.False(Directory.Exists(CrashUploader.ReportDir(create.Body.GetProperty("clientReportId").GetString()!)));

        var dump = seen.Single(r => r.Path == "/api/v1/crash/report/7/dump");
        Assert.Equal("tok", dump.Headers["X-Dump-Token"]);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant(), dump.Headers["X-Dump-Sha256"]);
        using var gz = new GZipStream(new MemoryStream(dump.Bytes), CompressionMode.Decompress);
        using var back = new MemoryStream();
        gz.CopyTo(back);
        Assert.Equal(raw, back.ToArray());

        var batch = seen.Single(r => r.Path == "/api/v1/crash/errors").Body.GetProperty("events");
        Assert.Contains(batch.EnumerateArray(), e => e.GetProperty("exceptionType").GetString() == "upload probe");
        Assert.Empty(Directory.EnumerateFiles(ErrorReporter.Root, "*.json"));
    }

    [Fact]
    public void ErrorTestModeQueuesAnExceptionReportAndUploadsIt()
    {
        var seen = new List<BizRequest>();
        using var server = Serve(seen, _ => LocalBizServer.Ok(new { stored = true }));

        var exit = -1;
        AsUploadRun(() => exit = ErrorReporter.RunSelfTest(" Exception "));

        Assert.Equal(0, exit);
        var sent = seen.SelectMany(r => r.Body.GetProperty("events").EnumerateArray())
            .Single(e => e.GetProperty("page").GetString() == "selftest");
        Assert.Equal("System.InvalidOperationException", sent.GetProperty("exceptionType").GetString());
        Assert.Equal("exception", sent.GetProperty("context").GetProperty("errorTest").GetString());
    }

    [Fact]
    public void WithoutRecordedConsentNothingIsClaimedOrSent()
    {
        var seen = new List<BizRequest>();
        using var server = Serve(seen, _ => LocalBizServer.Ok(new { stored = true }));
        var wer = WriteWerDump(new byte[] { 1, 2, 3 });
        try
        {
            // No registry here: every read fails and must count as not agreed, and a failed write
            // must not throw.
            PrivacyConsentStore.MarkAgreed("2.0");
            Assert.False(PrivacyConsentStore.HasAgreed);
            Assert.Equal("", PrivacyConsentStore.AgreedVersion);
            Assert.False(PrivacyConsentStore.NeedsReconsent("2.1"));
            Assert.False(PrivacyConsentStore.UploadsAllowed);

            CrashUploader.RunUploadProcess(server.Url);
            ErrorReporter.RunUploadProcess(server.Url);
            Assert.Equal(0, ErrorReporter.UploadAll(server.Url, TimeSpan.FromSeconds(5)));
            Assert.True(File.Exists(wer));
            Assert.Empty(seen);
        }
        finally { File.Delete(wer); }
    }

    [Fact]
    public void CrashUploadBacksOffGivesUpOrDropsARejectedDump()
    {
        var seen = new List<BizRequest>();
        using var server = Serve(seen, r => r.Path == "/api/v1/crash/report/9/dump"
            ? new LocalBizServer.Status(413)
            : r.Body.GetProperty("clientReportId").GetString() switch
            {
                "t-fail" => new LocalBizServer.Status(500),
                "t-refused" => LocalBizServer.Ok(new { stored = false }),
                _ => LocalBizServer.Ok(new { reportId = 9, dumpToken = "tok" }),
            });
        var ids = new[] { "t-fail", "t-refused", "t-baddump" };
        for (var i = 0; i < ids.Length; i++)
        {
            var dir = CrashUploader.ReportDir(ids[i]);
            Directory.CreateDirectory(dir);
            var report = new CrashReporter.CrashReport { ClientReportId = ids[i], OccurredAt = 1000 + i, Kind = "managed" };
            File.WriteAllText(Path.Combine(dir, "report.json"), JsonSerializer.Serialize(report, Camel));
        }
        File.WriteAllBytes(Path.Combine(CrashUploader.ReportDir("t-baddump"), "dump.dmp.gz"), new byte[] { 9, 9 });
        CrashReporter.CrashReport Read(string id) => JsonSerializer.Deserialize<CrashReporter.CrashReport>(
            File.ReadAllText(Path.Combine(CrashUploader.ReportDir(id), "report.json")), Camel)!;
        try
        {
            Assert.Equal(1, CrashUploader.UploadAll(server.Url, TimeSpan.FromSeconds(30)));
            Assert.False(Directory.Exists(CrashUploader.ReportDir("t-baddump")));
            Assert.Equal(1, Read("t-fail").Attempts);
            Assert.Equal(CrashUploader.MaxAttempts, Read("t-refused").Attempts);

            // The failed report is due again at once; the second failure waits 30 s. The refused one is never re-sent.
            seen.Clear();
            CrashUploader.UploadAll(server.Url, TimeSpan.FromSeconds(30));
            Assert.Equal(new[] { "t-fail" }, seen.Select(r => r.Body.GetProperty("clientReportId").GetString()));
            Assert.True(Read("t-fail").NextAttemptAt > CrashReporter.NowMs() + 25_000);
        }
        finally
        {
            foreach (var id in ids)
                if (Directory.Exists(CrashUploader.ReportDir(id))) Directory.Delete(CrashUploader.ReportDir(id), true);
        }
    }

    [Fact]
    public void ErrorBatchesStopOnRefusalAndBackOffOnServerErrors()
    {
        var seen = new List<BizRequest>();
        var refuse = true;
        using var server = Serve(seen, _ => refuse ? LocalBizServer.Ok(new { stored = false }) : new LocalBizServer.Status(500));
        List<ErrorEvent> Queue() => Directory.EnumerateFiles(ErrorReporter.Root, "*.json")
            .Select(f => JsonSerializer.Deserialize<ErrorEvent>(File.ReadAllText(f), Camel)!).ToList();
        try
        {
            AsUploadRun(() =>
            {
                ErrorReporter.ReportErrorText("media", "refused probe", "camera lost", "tests");
                Assert.Equal(0, ErrorReporter.UploadAll(server.Url, TimeSpan.FromSeconds(10)));
                Assert.Equal(6, Queue().Single().Attempts);

                refuse = false;
                seen.Clear();
                ErrorReporter.ReportErrorText("media", "retry probe", "camera lost", "tests");
                Assert.Equal(0, ErrorReporter.UploadAll(server.Url, TimeSpan.FromSeconds(10)));
                var sent = seen.Single().Body.GetProperty("events");
                Assert.Equal("retry probe", sent.EnumerateArray().Single().GetProperty("exceptionType").GetString());
                var retried = Queue().Single(e => e.ExceptionType == "retry probe");
                Assert.Equal(1, retried.Attempts);
                Assert.True(retried.NextAttemptAt > 0);
            });
        }
        finally
        {
            foreach (var f in Directory.EnumerateFiles(ErrorReporter.Root, "*.json")) File.Delete(f);
        }
    }

    [Fact]
    public void QrCodeIsReadFromAGeneratedImageFileAndOtherImagesAreNot()
    {
        const string payload = "https://short-link.example/s/AbCd1234";
        string Png(ZXing.BarcodeFormat format, string text, bool blank = false)
        {
            var writer = new ZXing.BarcodeWriterGeneric { Format = format, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 300, Margin = 4 } };
            var matrix = writer.Encode(text);
            using var image = new Image<L8>(matrix.Width, matrix.Height);
            for (var y = 0; y < matrix.Height; y++)
                for (var x = 0; x < matrix.Width; x++)
                    image[x, y] = new L8(matrix[x, y] && !blank ? (byte)0 : (byte)255);
            var path = Path.Combine(Path.GetTempPath(), "qr-" + Guid.NewGuid().ToString("N") + ".png");
            image.SaveAsPng(path);
            return path;
        }
        var files = new[] { Png(ZXing.BarcodeFormat.QR_CODE, payload), Png(ZXing.BarcodeFormat.QR_CODE, payload, blank: true), Png(ZXing.BarcodeFormat.CODE_128, "4006381333931") };
        try
        {
            Assert.True(QrImageScan.TryDecodeFile(files[0], out var text));
            Assert.Equal(payload, text);
            Assert.False(QrImageScan.TryDecodeFile(files[1], out text));
            Assert.Equal("", text);
            Assert.False(QrImageScan.TryDecodeFile(files[2], out _));
            Assert.False(QrImageScan.TryDecodeFile(files[0] + ".missing", out _));
        }
        finally { foreach (var f in files) File.Delete(f); }
    }
}
