using System.Text.RegularExpressions;
using BrivoDor;
using Xunit;

namespace BrivoDor.Tests.App;

public class LaunchTests
{
    [Fact]
    public void SecondLaunchArgumentsRouteToTheRunningInstance()
    {
        LaunchArgs.Parse(new[] { "nordelix://AB12cd34", "https://h.example/m/123456789", "https://h.example/replay/123456789/" });
        Assert.Equal("AB12cd34", LaunchArgs.ShortCode);
        Assert.Equal("123456789", LaunchArgs.MeetingNo);
        Assert.Equal("https://h.example/replay/123456789", LaunchArgs.ReplayUrl);
        Assert.False(LaunchArgs.SkipUpdateCheck);

        Assert.Equal(LaunchRouting.Action.JoinInExistingUi, LaunchRouting.Decide(LaunchRouting.UiState.Ui, LaunchRouting.Request.DeepLink));
        Assert.Equal(LaunchRouting.Action.OpenMeetingInExistingUi, LaunchRouting.Decide(LaunchRouting.UiState.Ui, LaunchRouting.Request.MeetingDeepLink));
        Assert.Equal(LaunchRouting.Action.OpenReplayInBrowser, LaunchRouting.Decide(LaunchRouting.UiState.Ui, LaunchRouting.Request.ReplayDeepLink));
        Assert.Equal(LaunchRouting.Action.BringExistingUiToFront, LaunchRouting.Decide(LaunchRouting.UiState.Ui, LaunchRouting.Request.Plain));
        Assert.Equal(LaunchRouting.Action.ReportShuttingDown, LaunchRouting.Decide(LaunchRouting.UiState.ShuttingDown, LaunchRouting.Request.DeepLink));
    }

    [Fact]
    public void SwitchesAndValuesAreReadCaseInsensitively()
    {
        LaunchArgs.Parse(new[] { "-ROOMID", "r1", "-crashUploadBase", "http://127.0.0.1:1", "-uiPreview" });
        Assert.Equal("r1", LaunchArgs.RoomId);
        Assert.Equal("http://127.0.0.1:1", LaunchArgs.CrashUploadBase);
        Assert.True(LaunchArgs.UiPreview);
        Assert.True(LaunchArgs.SkipUpdateCheck);
        LaunchArgs.Parse(new[] { "-roomId" });
        Assert.Null(LaunchArgs.RoomId);
    }

    [Fact]
    public void ClassCodeIsNotTakenFromMeetingOrReplayLinks()
    {
        Assert.Null(LaunchArgs.TryExtractCode("https://h.example/m/12345678"));
        Assert.Null(LaunchArgs.TryExtractCode("nordelix://replay/12345678"));
        Assert.Equal("Zx9Zx9Zx", LaunchArgs.TryExtractCode("https://h.example/join/Zx9Zx9Zx"));
        Assert.Null(LaunchArgs.TryExtractCode("https://h.example/join/Zx9Zx9Zx9"));
    }

    [Fact]
    public void OnlyTheAccessibilityBridgeLoadFailureIsRecoverable()
    {
        var bridge = new FileNotFoundException("Could not load Accessibility at ForceMsaaToUiaBridge");
        Assert.True(CrashRecoveryPolicy.IsRecoverableUiException(bridge));
        Assert.False(CrashRecoveryPolicy.IsRecoverableUiException(new FileNotFoundException("Accessibility")));
        Assert.False(CrashRecoveryPolicy.IsRecoverableUiException(new InvalidOperationException("ForceMsaaToUiaBridge Accessibility")));
        var handled = false;
        Assert.True(CrashRecoveryPolicy.TryHandleDispatcherException(new DllNotFoundException("OLEACC ForceMsaaToUiaBridge"), () => handled = true));
        Assert.True(handled);
    }

    [Fact]
    public void ErrorCategoryIsAlwaysAKnownName()
    {
        Assert.Equal("network", ErrorCategories.Normalize(" Network "));
        Assert.Equal("other", ErrorCategories.Normalize("crash"));
        Assert.Equal("other", ErrorCategories.Normalize(null));
    }

    [Fact]
    public void ErrorReportsAreFingerprintedSanitizedAndBatched()
    {
        var a = ErrorReportPolicy.Fingerprint("windows", "network", "IOException", "Read 42 bytes at 0xFF", "IOException: x\n  at A.B()\n  at C.D()", "Home");
        var b = ErrorReportPolicy.Fingerprint("windows", "network", "ioexception", "read 7  bytes at 0x10", "IOException: y\n at A.B()", "home");
        Assert.Equal(a, b);
        Assert.NotEqual(a, ErrorReportPolicy.Fingerprint("windows", "media", "IOException", "Read 42 bytes at 0xFF", "", "Home"));

        Assert.Equal("see https://h.example/p token=*** call 1*********",
            ErrorReportPolicy.SanitizeText("see https://h.example/p?token=abc token=xyz call 13812345678"));
        Assert.Equal("401 Authorization=*** sent", ErrorReportPolicy.SanitizeText("401 Authorization: Bearer eyJabc sent"));
        Assert.Equal((0L, 2000L, 1_800_000L), (ErrorReportPolicy.BackoffMs(0), ErrorReportPolicy.BackoffMs(1), ErrorReportPolicy.BackoffMs(99)));
        Assert.True(ErrorReportPolicy.IsDuplicate(1000, 1000 + 599_999));
        Assert.False(ErrorReportPolicy.IsDuplicate(1000, 1000 + 600_000));

        var e = new ErrorEvent { ClientReportId = "r1", Category = "Crash", Message = "m" };
        using var doc = System.Text.Json.JsonDocument.Parse(ErrorReportPolicy.BuildBatchBody("windows", "1", "os", "pc", "dev", "release", new[] { e }));
        var item = doc.RootElement.GetProperty("events")[0];
        Assert.Equal("other", item.GetProperty("category").GetString());
        Assert.False(item.TryGetProperty("context", out _));
    }

    [Fact]
    public void AppResourcesHoldEveryKeyTheWindowsLookUp()
    {
        var src = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(src, "BrivoDor", "src"))) src = Path.GetDirectoryName(src)!;
        src = Path.Combine(src, "BrivoDor", "src");
        HashSet<string> Keys(string text) =>
            Regex.Matches(text, "x:Key=\"(\\w+)\"").Select(m => m.Groups[1].Value).ToHashSet();
        var appKeys = Keys(File.ReadAllText(Path.Combine(src, "App.xaml")));
        var missing = new List<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
        {
            var pattern = file.EndsWith(".xaml") ? @"\{(?:Static|Dynamic)Resource (\w+)\}"
                : file.EndsWith(".cs") ? @"\b(?:FindResource|res|R|resources)\(""(\w+)""\)|(?<![.\w])SetHint\([^;]*?, ""(\w+)""\)" : null;
            if (pattern is null) continue;
            var text = File.ReadAllText(file);
            var own = Keys(text);
            foreach (Match m in Regex.Matches(text, pattern))
            {
                var key = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (!appKeys.Contains(key) && !own.Contains(key)) missing.Add(Path.GetFileName(file) + ": " + key);
            }
        }
        Assert.Empty(missing);
    }
}
