using BrivoDor;
using BrivoDor.Overlay;
using Xunit;
using static BrivoDor.ShareTargetMatch;

namespace BrivoDor.Tests.App;

public class ClassroomLogicTests
{
    [Fact]
    public void ShareTargetPrefersTitledWindowThenSoleDisplay()
    {
        var displays = new[] { new DisplayCandidate(7, 1920, 1080), new DisplayCandidate(8, 1280, 720) };
        var windows = new[] { new WindowCandidate(1, "Doc", 800, 600), new WindowCandidate(2, "Doc", 1280, 720) };
        Assert.Equal(new Result(TargetKind.Window, 2, 0, "Doc"), Resolve("Doc", 1280, 720, displays, windows));
        Assert.Equal(new Result(TargetKind.Window, 1, 0, "Doc"), Resolve("Doc", 1, 1, displays, windows));
        Assert.Equal(new Result(TargetKind.Display, 0, 7, ""), Resolve("Screen 1", 1920, 1080, displays, windows));
        var twin = new[] { new DisplayCandidate(7, 1920, 1080), new DisplayCandidate(9, 1920, 1080) };
        Assert.Equal(TargetKind.Unresolved, Resolve("Screen 1", 1920, 1080, twin, windows).Kind);
        Assert.Equal(TargetKind.Unresolved, Resolve("x", 1, 1, Array.Empty<DisplayCandidate>(), new[] { new WindowCandidate(0, "x", 1, 1) }).Kind);

        Assert.Equal((true, true), ShareCapturePolicy.For(false, false, false, false));
        Assert.Equal((true, true), ShareCapturePolicy.For(true, true, false, false));
        Assert.Equal((false, false), ShareCapturePolicy.For(true, false, false, true));
        Assert.Equal((false, false), ShareCapturePolicy.For(true, true, false, true));
    }

    [Fact]
    public void NetworkBannerShowsAfterSustainedPoorAndHidesAfterSustainedGood()
    {
        var m = new LocalNetworkQualityMonitor();
        m.OnQuality(true, 0);
        Assert.False(m.Tick(4_999));
        Assert.True(m.Tick(5_000));
        m.OnQuality(false, 6_000);
        m.OnQuality(true, 7_000);
        m.OnQuality(false, 8_000);
        Assert.True(m.Tick(15_999));
        Assert.False(m.Tick(16_000));
        Assert.True(LocalNetworkQualityMonitor.IsLocalParticipant(5, 0, 5));
        Assert.False(LocalNetworkQualityMonitor.IsLocalParticipant(5, 6, 5));
    }

    [Fact]
    public void UnknownVirtualBackgroundFallsBackToOff()
    {
        Assert.Equal("blur-light", VirtualBackgroundPrefs.Normalize("blur-light"));
        Assert.Equal(VirtualBackgroundPrefs.OffId, VirtualBackgroundPrefs.Normalize("Blur-Light"));
        Assert.Equal(VirtualBackgroundPrefs.OffId, VirtualBackgroundPrefs.Normalize(null));
    }

    [Fact]
    public void ShareZoomSelfCheckPassesAndZoomKeepsTheAnchor()
    {
        Assert.Equal(0, ShareZoomLogic.RunSelfCheck());
        var z = ShareZoomLogic.ZoomAt(1.0, 0, 0, 600, 300, 1000, 600, 2.0);
        Assert.Equal((2.0, -100.0), (z.Zoom, z.PanX));
        Assert.Equal((0, 0, 1920, 1080), ShareZoomLogic.SourceRect(1.0, 50, 50, 1920, 1080, 800, 450));
    }

    [Fact]
    public void RoomSignalsRoundTripAndRepeatsAreDropped()
    {
        var packets = RoomSignaling.Outgoing("hand", RoomSignaling.KindClass, """{"b":1,"a":2}""", "legacy", "raw", "u1", 42);
        Assert.Equal(new[] { RoomSignaling.Topic, "legacy" }, packets.Select(p => p.Topic));
        Assert.True(RoomSignaling.TryDecode(System.Text.Encoding.UTF8.GetBytes(packets[0].Payload), out var env));
        Assert.Equal(("hand", "class", 42L, "u1"), (env!.Event, env.Kind, env.At, env.By));
        Assert.Equal("""{"a":2,"b":1}""", RoomSignaling.Canonical(env.Data));
        Assert.False(RoomSignaling.TryDecode("""{"v":1,"t":"hand"}""", out _));
        Assert.False(RoomSignaling.TryDecode("""{"v":2,"t":""}""", out _));
        Assert.True(RoomSignaling.TryDecode("""{"v":"2","t":"x","data":[1]}""", out var loose));
        Assert.Equal(System.Text.Json.JsonValueKind.Object, loose!.Data.ValueKind);

        var window = new RoomSignaling.DedupWindow(800, 2);
        Assert.True(window.Accept("k", 1000));
        Assert.False(window.Accept("k", 1700));
        Assert.False(window.Accept("k", 2400));
        Assert.True(window.Accept("k", 3300));
        window.Accept("x", 3301);
        window.Accept("y", 3302);
        Assert.True(window.Accept("k", 3303));
    }
}
