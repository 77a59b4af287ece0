using System.Text.Json;
using BrivoDor;
using Xunit;

namespace BrivoDor.Tests.App;

public class ReplayLogicTests
{
    [Fact]
    public void PlayerPayloadIsParsedWithDefaults()
    {
        using var doc = JsonDocument.Parse("""
            {"roomId":"r","roomName":"","skuName":"Math","tokenExp":0,
             "timeline":{"zeroAtMs":1000,"durationMs":0,"presence":[{"participant":"p","uid":3}]},
             "tiles":[{"role":"host","segments":[{"key":"k","offsetMs":1500,"variants":[
                {"kind":"video","viewUrl":"/v.mp4","finalized":true},{"kind":"audio","viewUrl":"","ready":true}]}]}],
             "transcript":{"lines":[{"text":"ab"},{"text":"cde"}]}}
            """);
        var p = ReplayPayloadParser.Parse(doc.RootElement);
        Assert.Equal("none", p.MinutesStatus);
        Assert.Null(p.Timeline!.DurationMs);
        Assert.Equal(3, p.Timeline.Presence[0].Uid);
        var variants = p.Tiles[0].Segments[0].Variants;
        Assert.True(variants[0].Playable);
        Assert.False(variants[1].Playable);
        Assert.Equal("relay", variants[0].UrlSource);
        Assert.False(p.Tiles[0].Playable);
        Assert.True(new TileRuntime(p.Tiles[0], 0).HasPlayable);
        Assert.Equal((2, 5), (p.Transcript.Count, p.Transcript.Chars));
        var rows = ReplaySideText.InfoRows(p, 61_000);
        Assert.Equal("Math", rows[0].Value);
        Assert.Equal("01:01", rows[4].Value);
        Assert.Equal("1 段", rows[5].Value);
        Assert.Equal("—", rows[6].Value);

        using var av = JsonDocument.Parse("""{"status":"","rating":{"score":2}}""");
        var a = ReplayPayloadParser.ParseAvailability(av.RootElement);
        Assert.Equal("error", a.Status);
        Assert.True(a.Rated);
    }

    [Fact]
    public void MergedListIsNewestFirstWithUndatedLast()
    {
        var merged = ReplayMergeLogic.Merge(new[] { "c0", "c5" }, new[] { "m5", "m9" },
            c => long.Parse(c[1..]), c => c, m => long.Parse(m[1..]), m => m);
        Assert.Equal(new object[] { "m9", "c5", "m5", "c0" }, merged);
    }

    [Fact]
    public void ClockAndSyncFollowTheTimeline()
    {
        Assert.Equal("1:01:05", ReplayTimelineLogic.FmtClock(3_665_000));
        Assert.Equal("00:00", ReplayTimelineLogic.FmtClock(-5));
        Assert.IsType<SyncAction.Seek>(ReplayTimelineLogic.SyncActionFor(false, 5000, 7000, 0, 1f));
        var nudge = Assert.IsType<SyncAction.Nudge>(ReplayTimelineLogic.SyncActionFor(false, 5000, 5500, 0, 1f));
        Assert.True(nudge.Speed < 1f);
        Assert.Same(SyncAction.OkAction, ReplayTimelineLogic.SyncActionFor(true, 0, 9000, 0, 1f));
        Assert.True(ReplayTimelineLogic.MediaEnded(1201, 1000));

        long now = 0;
        var clock = new ReplayClock(() => now);
        clock.SeekTo(1000);
        clock.Play();
        now = 500;
        clock.ChangeRate(2f);
        now = 1000;
        Assert.Equal(2500, clock.PositionMs());
        clock.Pause();
        now = 9000;
        Assert.Equal(2500, clock.PositionMs());
        Assert.Equal(1f, new RailsGeometry(0).Fraction(5));
    }

    [Fact]
    public void SegmentsAreAlignedAndPickedByTime()
    {
        var tile = new ReplayTile { Segments = new()
        {
            new ReplaySegment { Key = "a", OffsetMs = 1000, EndMs = 61_000 },
            new ReplaySegment { Key = "b", OffsetMs = 30_000 },
        } };
        var rt = new TileRuntime(tile, 0);
        var a = rt.Segments[0];
        ReplayTimelineLogic.ApplyDuration(a, 20_000);
        Assert.True(a.TailAligned);
        Assert.Equal(41_000, a.StartMs);
        ReplayTimelineLogic.ApplyDuration(a, 58_000);
        Assert.Equal(1000, a.StartMs);
        a.AnchorRecStartMs = 2000;
        ReplayTimelineLogic.ApplyDuration(a, 58_000);
        Assert.True(a.HeadAligned);

        Assert.Null(ReplayTimelineLogic.PickSegment(rt.Segments, 500).Segment);
        Assert.Equal("a", ReplayTimelineLogic.PickSegment(rt.Segments, 10_000).Segment!.Key);
        Assert.Equal("b", ReplayTimelineLogic.PickSegment(rt.Segments, 30_000).Segment!.Key);
        rt.Segments[1].Failed = true;
        Assert.Equal("a", ReplayTimelineLogic.PickSegment(rt.Segments, 40_000).Segment!.Key);
        rt.Segments[1].Failed = false;
        a.Failed = true;
        Assert.Equal("b", ReplayTimelineLogic.PickSegment(rt.Segments, 10_000).Next!.Key);
    }

    [Fact]
    public void PictureInPictureStaysOnStage()
    {
        Assert.True(ReplayPipLayout.Compact(600, 400));
        Assert.True(ReplayPipLayout.Compact(2000, 1000));
        Assert.Equal(150, ReplayPipLayout.Width(600));
        Assert.Equal(190, ReplayPipLayout.Width(1200));
        var p = ReplayPipLayout.DefaultPosition(1000, 800, 60, 190, 168.5, 0, 2);
        Assert.Equal(800, p.Left);
        Assert.Equal(800 - 60 - 10 - 2 * 168.5 - 8, p.Top);
        Assert.Equal(new PipPoint(4, 1000 - 168.5 - 4), ReplayPipLayout.Clamp(-50, 5000, 1000, 1000, 190, 168.5));
    }

    [Fact]
    public void MinutesMarkdownAndStateText()
    {
        var blocks = ReplayMarkdown.Parse("# T\n- a\n- b\n1. c\n| x | y |\n|---|---|\n| 1 | 2 |\ntext\nmore");
        Assert.Equal(new[] { MdBlockKind.Heading, MdBlockKind.List, MdBlockKind.List, MdBlockKind.Table, MdBlockKind.Paragraph },
            blocks.Select(b => b.Kind));
        Assert.Equal(new[] { "a", "b" }, blocks[1].Items);
        Assert.True(blocks[2].Ordered);
        Assert.Equal(2, blocks[3].Rows.Count);
        Assert.Equal("text\nmore", blocks[4].Text);
        var runs = ReplayMarkdown.Inlines("a **b** `c`");
        Assert.Contains(runs, r => r.Bold && r.Text == "b");
        Assert.Contains(runs, r => r.Code && r.Text == "c");

        Assert.Equal(ReplayMinutesState.Pending, ReplaySideText.MinutesView(null!, " Generating ").State);
        Assert.Equal("AI 纪要 · 9:00 生成",
            ReplaySideText.MinutesView(new ReplayMinutes { ContentMd = "x", GeneratedAtText = "9:00" }, "").Kicker);
        Assert.Equal(ReplaySideText.TranscriptEmptyKicker, ReplaySideText.TranscriptKickerFor(0));
        Assert.Equal("", ReplayShareText.Build("t", "ftp://x"));
        Assert.Equal("课程回放 · 课程回放\nhttps://x", ReplayShareText.PreferServer(" ", "", " https://x "));
    }
}
