using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BrivoDor.Tests.Support;
using NordeLix;
using Xunit;
using static BrivoDor.Tests.Support.LocalWebSocketServer;

namespace BrivoDor.Tests.NordeLix;

public class TransportTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public async Task AnnotationTransportJoinsRelaysAndFollowsSessionChanges()
    {
        using var server = new LocalWebSocketServer();
        var transport = new WsAnnotationTransport(server.Url);
        var connected = new TaskCompletionSource();
        var annot = new TaskCompletionSource<string>();
        var session = new TaskCompletionSource<string>();
        transport.OnAnnot = annot.SetResult;
        transport.OnSessionChanged = session.SetResult;
        transport.SinceSeqProvider = () => 7;
        transport.Connect("r1", "c1", "s1", "tok", 3, connected.SetResult, e => connected.SetException(new Exception(e.Reason)));

        var ws = await server.AcceptAsync();
        var join = Json(await ReceiveTextAsync(ws));
        Assert.Equal("join", join.GetProperty("type").GetString());
        Assert.Equal("annot", join.GetProperty("role").GetString());
        Assert.Equal("c1", join.GetProperty("clientId").GetString());
        Assert.Equal(7, join.GetProperty("sinceSeq").GetInt32());      // provider wins over the initial seq
        Assert.Equal("tok", join.GetProperty("roomToken").GetString());

        await SendTextAsync(ws, "{\"type\":\"joined\"}");
        await connected.Task.WaitAsync(Wait);
        await SendTextAsync(ws, "{\"type\":\"session.changed\",\"sessionId\":\"s2\"}");
        Assert.Equal("s2", await session.Task.WaitAsync(Wait));
        const string evt = "{\"type\":\"annot\",\"seq\":1,\"op\":\"cmd.clear\"}";
        await SendTextAsync(ws, evt);
        Assert.Equal(evt, await annot.Task.WaitAsync(Wait));

        transport.SendAnnot("{\"type\":\"annot\",\"op\":\"laser\"}");
        Assert.Equal("laser", Json(await ReceiveTextAsync(ws)).GetProperty("op").GetString());
        transport.Close();
    }

    [Fact]
    public async Task AnnotationTransportReportsServerRejection()
    {
        using var server = new LocalWebSocketServer();
        var transport = new WsAnnotationTransport(server.Url);
        var error = new TaskCompletionSource<NordeLixError>();
        transport.Connect("r1", "c1", "", "", 0, () => { }, error.SetResult);
        var ws = await server.AcceptAsync();
        await ReceiveTextAsync(ws);
        await SendTextAsync(ws, "{\"type\":\"error\",\"message\":\"bad token\"}");
        Assert.Contains("bad token", (await error.Task.WaitAsync(Wait)).Reason);
    }

    [Fact]
    public async Task ScreenShareTransportCarriesFramesAudioAndShareEvents()
    {
        using var server = new LocalWebSocketServer();
        var transport = new WsScreenShareTransport(server.Url);
        var connected = new TaskCompletionSource();
        var resize = new TaskCompletionSource<(int, int)>();
        var replaced = new TaskCompletionSource<(string, string)>();
        var frame = new TaskCompletionSource<byte[]>();
        var audio = new TaskCompletionSource<byte[]>();
        transport.OnResize = (w, h) => resize.TrySetResult((w, h));
        transport.OnShareReplaced = (o, n) => replaced.SetResult((o, n));
        transport.OnFrame = frame.SetResult;
        transport.OnAudio = audio.SetResult;
        transport.Connect("r1", ScreenShareRole.Sender, "s1", "", connected.SetResult, _ => { });

        var ws = await server.AcceptAsync();
        var join = Json(await ReceiveTextAsync(ws));
        Assert.Equal("sender", join.GetProperty("role").GetString());
        Assert.False(join.TryGetProperty("roomToken", out _));
        await SendTextAsync(ws, "{\"type\":\"joined\"}");
        await connected.Task.WaitAsync(Wait);

        transport.SendSize(1280, 720);
        transport.SendFrame(new byte[] { 0, 1, 2 });
        transport.SendAudio(new byte[] { 9, 9 });
        var size = Json(await ReceiveTextAsync(ws));
        Assert.Equal(720, size.GetProperty("height").GetInt32());
        Assert.Equal(new byte[] { 0, 1, 2 }, (await ReceiveAsync(ws)).Data);
        Assert.Equal(new byte[] { 2, 9, 9 }, (await ReceiveAsync(ws)).Data);   // tag 2 marks audio

        await SendTextAsync(ws, "{\"type\":\"resize\",\"width\":640,\"height\":360}");
        Assert.Equal((640, 360), await resize.Task.WaitAsync(Wait));
        await SendTextAsync(ws, "{\"type\":\"share.replaced\",\"oldSessionId\":\"a\",\"sessionId\":\"b\"}");
        Assert.Equal(("a", "b"), await replaced.Task.WaitAsync(Wait));
        await SendBinaryAsync(ws, new byte[] { 5, 6, 7 });
        Assert.Equal(new byte[] { 5, 6, 7 }, await frame.Task.WaitAsync(Wait));
        await SendBinaryAsync(ws, new byte[] { 2, 4 });
        Assert.Equal(new byte[] { 4 }, await audio.Task.WaitAsync(Wait));
        transport.Close();
    }
}
