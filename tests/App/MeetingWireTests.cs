using System.Net.WebSockets;
using System.Text.Json;
using BrivoDor.Meeting;
using BrivoDor.Tests.Support;
using Xunit;

namespace BrivoDor.Tests.App;

public class MeetingWireTests
{
    [Fact]
    public async Task SocketCarriesSignalsAudioAndState()
    {
        using var server = new LocalWebSocketServer();
        using var socket = new MeetingSocket();
        var texts = new TaskCompletionSource<string>();
        var binaries = new TaskCompletionSource<byte[]>();
        socket.TextReceived += t => texts.TrySetResult(t);
        socket.BinaryReceived += b => binaries.TrySetResult(b);
        socket.Connect(MeetingProtocol.BuildWebSocketUrl("", "a b", server.Url.Replace("ws://", "http://")));
        var ws = await server.AcceptAsync();

        await LocalWebSocketServer.SendTextAsync(ws, """{"t":"joined","self":{"uid":7,"role":"host","name":"A"},"participants":[]}""");
        var joined = MeetingSignals.Parse(await texts.Task.WaitAsync(TimeSpan.FromSeconds(10)))!;
        Assert.Equal(("joined", "host"), (joined.Type, joined.SelfRole));

        await LocalWebSocketServer.SendBinaryAsync(ws, new byte[] { 0xA2, 0, 0, 0, 3, 0, 0, 0, 9, 1, 2 });
        var mix = MeetingProtocol.ParseAudioMix(await binaries.Task.WaitAsync(TimeSpan.FromSeconds(10)))!.Value;
        Assert.Equal((3u, 9u), (mix.Seq, mix.TimestampMs));
        Assert.Equal(new byte[] { 1, 2 }, mix.Pcm);

        socket.SendText(MeetingProtocol.BuildStateJson(true, false, true, "A"));
        using var state = JsonDocument.Parse(await LocalWebSocketServer.ReceiveTextAsync(ws));
        Assert.Equal("state", state.RootElement.GetProperty("t").GetString());
        Assert.True(state.RootElement.GetProperty("screen").GetBoolean());
    }

    [Fact]
    public void SocketAddressFollowsTheBase()
    {
        Assert.Equal("wss://h.example/api/v1/meeting/ws?token=a%20b", MeetingProtocol.BuildWebSocketUrl(" ", "a b", "https://h.example/"));
        Assert.Equal("ws://h:1/rt?x=1&token=t", MeetingProtocol.BuildWebSocketUrl("/rt?x=1", "t", "http://h:1"));
        Assert.Equal("wss://o/ws", MeetingProtocol.BuildWebSocketUrl("wss://o/ws", "", "https://h"));
    }

    [Fact]
    public void VideoFramesAndH264StreamsRoundTrip()
    {
        byte[] sps = { 0x67, 0x42, 0xE0, 0x1F, 0xAA }, pps = { 0x68, 0xCE }, idr = { 0x65, 0x88, 0x00, 0x00, 0x05 };
        var annexB = new byte[] { 0, 0, 0, 1 }.Concat(sps).Concat(new byte[] { 0, 0, 1 }).Concat(pps)
            .Concat(new byte[] { 0, 0, 0, 1 }).Concat(idr).ToArray();
        Assert.True(MeetingProtocol.LooksLikeAnnexB(annexB));
        Assert.True(MeetingProtocol.TryExtractParameterSets(annexB, out var s, out var p));
        var avcC = MeetingProtocol.BuildAvcC(s, p)!;
        Assert.Equal("avc1.42E01F", MeetingProtocol.CodecString(avcC));
        Assert.True(MeetingProtocol.TryGetParameterSets(avcC, out var s2, out var p2));
        Assert.Equal(sps, s2);
        Assert.Equal(pps, p2);
        Assert.False(MeetingProtocol.TryGetParameterSets(avcC[..9], out _, out _));

        var avcc = MeetingProtocol.AnnexBToAvcc(annexB);
        Assert.Equal(4 + 5 + 4 + 2 + 4 + 5, avcc.Length);
        Assert.True(MeetingProtocol.ContainsIdrAccessUnit(avcc));
        Assert.Equal(annexB.Length + 1, MeetingProtocol.AvccToAnnexB(avcc).Length);
        Assert.Empty(MeetingProtocol.AvccToAnnexB(new byte[] { 0, 0, 0, 9, 1 }));

        var frame = MeetingProtocol.BuildVideoFrame(true, true, 5, 2, 40, 1280, 720, avcc);
        var h = MeetingProtocol.ParseVideo(frame)!.Value;
        Assert.Equal((5u, true, true, false, 1280, 720), (h.Uid, h.IsScreen, h.Keyframe, h.IsJpeg, h.Width, h.Height));
        Assert.Equal(avcc, h.Payload);
        Assert.Null(MeetingProtocol.ParseVideo(MeetingProtocol.BuildAudioFrame(1, 1, new byte[4])));
        Assert.Equal((1920, 1080), MeetingProtocol.FitSize(3840, 2160, 1920, 1080));
        Assert.Equal((800, 600), MeetingProtocol.FitSize(801, 601, 1920, 1080));
    }
}
