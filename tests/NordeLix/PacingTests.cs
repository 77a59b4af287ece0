using NordeLix;
using Xunit;

namespace BrivoDor.Tests.NordeLix;

public class PacingTests
{
    [Fact]
    public void RoleWireRoundTripsAndRejectsUnknown()
    {
        Assert.Equal("HOST", RoleWire.Name(Role.Host));
        Assert.Equal(Role.Participant, RoleWire.Parse(RoleWire.Name(Role.Participant)));
        Assert.Null(RoleWire.Parse("host"));
    }

    [Fact]
    public void BufferPoolReusesLongEnoughArraysAndKeepsAtMostThree()
    {
        var pool = new BgraBufferPool();
        var small = new byte[10];
        var big = new byte[100];
        pool.Return(big);
        pool.Return(small);
        // small is popped first, too short, and discarded on the way to big.
        Assert.Same(big, pool.Rent(50));
        Assert.NotSame(small, pool.Rent(5));

        var kept = Enumerable.Range(0, 4).Select(_ => new byte[8]).ToList();
        kept.ForEach(pool.Return);
        var rented = Enumerable.Range(0, 4).Select(_ => pool.Rent(8)).ToList();
        Assert.Equal(3, rented.Count(r => kept.Contains(r)));
    }

    [Fact]
    public void InkThrottleNeedsNewPointsAndSpacing()
    {
        long now = 1000;
        var t = new AnnotationInkThrottle(() => now);
        Assert.False(t.ShouldSend(20));                 // not begun
        t.Begin();
        Assert.False(t.ShouldSend(AnnotationInkThrottle.MinNewPoints - 1));
        Assert.True(t.ShouldSend(AnnotationInkThrottle.MinNewPoints));
        t.MarkSent(8);
        Assert.False(t.ShouldSend(16));                 // enough points, too soon
        now += AnnotationInkThrottle.MinIntervalMs;
        Assert.True(t.ShouldSend(16));
        t.End();
        Assert.False(t.ShouldSend(100));
    }

    [Fact]
    public void PacerLearnsIntervalAndDrainsBacklogWithinLead()
    {
        var p = new ReceiveFramePacer(maxLeadMs: 150, windowMs: 1000);
        for (var i = 0; i <= 25; i++) p.OnArrival(1 + i * 40);   // 26 arrivals over 1000 ms
        var interval = p.EstimatedIntervalMs;
        Assert.Equal(1000.0 / 26, interval, 3);

        Assert.Equal(0, p.DelayToNextMs(2000));
        p.MarkScheduled(2000, pending: 0);
        Assert.Equal(interval, p.DelayToNextMs(2000), 3);
        p.MarkScheduled(2000, pending: 5);                     // 150/5 caps the step at 30
        Assert.Equal(interval + 30, p.DelayToNextMs(2000), 3);
        p.MarkScheduled(2100, pending: 0);                     // due before 2070: late
        Assert.Equal(1, p.Underruns);
        Assert.Equal(3, p.PacedFrames);
    }

    [Fact]
    public void AdaptiveRatePassesThroughWhenDisabled()
    {
        var gate = new AdaptiveFrameRate(30, 30);
        Assert.False(gate.Enabled);
        Assert.True(gate.ShouldCapture());
        Assert.True(gate.ShouldEncode());
    }

    [Fact]
    public void AdaptiveRateSeesMotionAndHoldsFloorUnderBacklog()
    {
        var gate = new AdaptiveFrameRate(10, 60);
        var dark = new byte[320 * 240 * 4];
        var bright = Enumerable.Repeat((byte)200, dark.Length).ToArray();
        gate.Sample(dark, 320, 240, 320 * 4);
        Assert.False(gate.LastFrameChanged);            // first sample is the baseline
        gate.Sample(bright, 320, 240, 320 * 4);
        Assert.True(gate.LastFrameChanged);
        Assert.Equal(1.0, gate.LastRawBlockRatio);
        Assert.True(gate.ShouldEncode());

        var edges = new List<bool>();
        gate.OnCongestion = edges.Add;
        gate.NoteTransportBacklog(2_000_000);
        gate.Sample(dark, 320, 240, 320 * 4);
        Assert.True(gate.CongestionHeld);
        Assert.Equal(new[] { true }, edges);
        Assert.Equal(gate.MinFps, gate.TargetFps);
    }

    [Fact]
    public void CodecProblemNamesMissingNativeLibraries()
    {
        var problem = FfmpegCodec.DescribeNativeLibraryProblem();
        Assert.NotNull(problem);
        Assert.StartsWith(FfmpegCodec.NativeLibraryHint, problem);
        Assert.Contains("avcodec-61.dll", problem);
        Assert.Equal(problem, Assert.Throws<InvalidOperationException>(FfmpegCodec.Probe).Message);
    }
}
