using System.Text.Json;
using BrivoDor.Meeting;
using Xunit;

namespace BrivoDor.Tests.App;

public class MeetingLogicTests
{
    [Fact]
    public void MeetingNumbersAreFoundInLinksAndShareText()
    {
        Assert.True(MeetingLink.TryParse("https://W.example/meeting/room/123456789?x=1", "https://base", out var no, out var web));
        Assert.Equal("123456789", no);
        Assert.Equal("https://W.example/m/123456789", web);
        Assert.True(MeetingLink.TryParse("nordelix://m/123456789", "https://base/", out _, out web));
        Assert.Equal("https://base/m/123456789", web);
        Assert.True(MeetingLink.TryParseMeetingNo("会议号：123 456-789", out no));
        Assert.Equal("123456789", no);
        Assert.True(MeetingLink.TryParseMeetingNo("邀请 https://w.example/m/987654321 加入", out no));
        Assert.Equal("987654321", no);
        Assert.False(MeetingLink.TryParseMeetingNo("会议号 1234567890", out _));
        Assert.False(MeetingLink.TryParseMeetingNo("ftp://w.example/m/123456789", out _));
        Assert.False(MeetingLink.TryParseMeetingNo("https://w.example/m/123456789/replay", out _));
        Assert.Equal("123 456 789", MeetingLink.FormatRoomNo(" 123456789 "));
    }

    [Fact]
    public void ReplayLinksAreNormalisedAndResolved()
    {
        Assert.True(MeetingLink.TryParseReplayUrl("nordelix://replay/123456789?t=1", out var url));
        Assert.Equal("/replay/123456789?t=1", url);
        Assert.True(MeetingLink.TryParseReplayUrl("HTTPS://w.example/m/123456789/replay/", out url));
        Assert.Equal("https://w.example/m/123456789/replay", url);
        Assert.False(MeetingLink.TryParseReplayUrl("ftp://w.example/replay/123456789", out _));
        Assert.Equal("https://base/replay/1", MeetingLink.ResolveReplayUrl("/replay/1", "https://base/"));
        Assert.Equal("", MeetingLink.ResolveReplayUrl("replay/1", "https://base"));
    }

    [Fact]
    public void ScheduleRowsAreFilteredAndOrdered()
    {
        using var doc = JsonDocument.Parse("""
            {"classStatus":"unavailable","items":[
             {"kind":"class","id":"b","startTs":"100","role":"host","hostName":"H","participantName":"P"},
             {"kind":"meeting","id":"a","startTs":100,"joinUrl":"/m/123456789/","live":1},
             {"kind":"other","id":"x","startTs":50},
             {"kind":"meeting","id":"z","startTs":0}]}
            """);
        var result = ScheduleMapper.Parse(doc.RootElement);
        Assert.True(result.ClassUnavailable);
        Assert.Equal(new[] { "a", "b" }, result.Items.Select(r => r.Id));
        Assert.Equal("123456789", result.Items[0].MeetingNo);
        Assert.True(result.Items[0].Live);
        Assert.Equal("会议", result.Items[0].Title);
        Assert.Equal("P", result.Items[1].Detail);
        Assert.False(result.Items[1].Clickable);
        var (from, to) = ScheduleMapper.LocalDayWindow(new DateTime(2026, 1, 1, 15, 0, 0, DateTimeKind.Local));
        Assert.Equal(2 * 86400, to - from);
    }

    [Fact]
    public void FallbackHostsOnlyForProductionBaseAndSafePaths()
    {
        var prod = MeetingEndpointFallback.ProductionBizBase + "/";
        Assert.Equal(new[] { MeetingEndpointFallback.ProductionBizBase, MeetingEndpointFallback.MeetingAltBase, MeetingEndpointFallback.SlbAltBase },
            MeetingEndpointFallback.CandidateBases(prod, "/api/v1/meeting/info"));
        Assert.Equal(new[] { MeetingEndpointFallback.ProductionBizBase, MeetingEndpointFallback.MeetingAltBase },
            MeetingEndpointFallback.CandidateBases(prod, "/api/v1/schedule/list"));
        Assert.Single(MeetingEndpointFallback.CandidateBases(prod, "/api/v1/auth/login"));
        Assert.Single(MeetingEndpointFallback.CandidateBases("http://127.0.0.1:5", "/api/v1/meeting/info"));
        Assert.Equal(MeetingEndpointFallback.SlbAltBase,
            MeetingEndpointFallback.CandidateBases(prod, "/api/v1/replay/list", MeetingEndpointFallback.SlbAltBase)[0]);
        Assert.Empty(MeetingEndpointFallback.CandidateBases(" ", "/api/v1/meeting/x"));

        Assert.True(MeetingEndpointFallback.IsHostResolutionFailure(new Exception("outer",
            new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound))));
        Assert.False(MeetingEndpointFallback.IsHostResolutionFailure(
            new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.ConnectionRefused)));
    }

    [Fact]
    public void StalledMicSwitchesOnceThenWarnsAndSilenceRestarts()
    {
        var h = new MicCaptureHealth();
        Assert.Equal(MicCaptureHealth.Action.None, h.Evaluate(10_000));
        h.SetMicEnabled(true, 0);
        Assert.Equal(MicCaptureHealth.Action.SwitchToFallback, h.Evaluate(2_500));
        Assert.Equal(MicCaptureHealth.Action.WarnNoFrames, h.Evaluate(2_600));
        Assert.Equal(MicCaptureHealth.Action.None, h.Evaluate(2_700));

        h = new MicCaptureHealth();
        h.SetMicEnabled(true, 0);
        h.OnFrame(new byte[4], 100);
        h.OnFrame(new byte[4], 15_100);
        Assert.Equal(MicCaptureHealth.Action.RestartCapture, h.Evaluate(15_100));
        h.OnFrame(new byte[] { 0, 1 }, 15_200);
        Assert.Equal(MicCaptureHealth.Action.None, h.Evaluate(15_300));

        h.SetMicEnabled(false, 16_000);
        h.SetMicEnabled(true, 30_000);
        Assert.Equal(MicCaptureHealth.Action.None, h.Evaluate(30_100));
    }
}
