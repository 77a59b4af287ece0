// In-process WebSocket listener on a free loopback port, standing in for the relay servers the
// transports talk to; each test drives the server side of the socket itself.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace BrivoDor.Tests.Support;

public sealed class LocalWebSocketServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalWebSocketServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"ws://127.0.0.1:{port}/";
    }

    public string Url { get; }

    public async Task<WebSocket> AcceptAsync()
    {
        var ctx = await _listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return (await ctx.AcceptWebSocketAsync(null)).WebSocket;
    }

    public static Task SendTextAsync(WebSocket ws, string text)
        => ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    public static Task SendBinaryAsync(WebSocket ws, byte[] data)
        => ws.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None);

    /// <summary>Next whole message: its type and bytes.</summary>
    public static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(WebSocket ws)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, cts.Token);
            ms.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return (r.MessageType, ms.ToArray());
    }

    public static async Task<string> ReceiveTextAsync(WebSocket ws)
        => Encoding.UTF8.GetString((await ReceiveAsync(ws)).Data);

    public void Dispose() => _listener.Close();
}
