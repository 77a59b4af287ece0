// In-process HTTP listener on a free loopback port, standing in for the business server: every
// POST is handed to the test's handler with its path, JSON body and bearer token, and the handler's
// answer is wrapped in the code/message/data envelope (or sent raw when Raw is set).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BrivoDor.Tests.Support;

public sealed record BizRequest(string Path, JsonElement Body, string Token,
    System.Collections.Specialized.NameValueCollection Headers, byte[] Bytes);

public sealed class LocalBizServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<BizRequest, object> _handler;

    public LocalBizServer(Func<BizRequest, object> handler)
    {
        _handler = handler;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string Url { get; }

    /// <summary>A handler result of this type is written as the whole body.</summary>
    public sealed record Raw(string Body);

    /// <summary>A handler result of this type answers with that HTTP status.</summary>
    public sealed record Status(int Code);

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            using var ms = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(ms);
            var text = ctx.Request.ContentType?.Contains("json") == false ? "" : Encoding.UTF8.GetString(ms.ToArray());
            using var doc = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
            var auth = ctx.Request.Headers["Authorization"] ?? "";
            var result = _handler(new BizRequest(ctx.Request.Url!.AbsolutePath, doc.RootElement.Clone(),
                auth.StartsWith("Bearer ") ? auth[7..] : "", ctx.Request.Headers, ms.ToArray()));
            if (result is Status status) ctx.Response.StatusCode = status.Code;
            var body = result is Raw raw ? raw.Body : JsonSerializer.Serialize(result);
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public static object Ok(object data) => new { code = 0, message = "", data };

    public static object Fail(int code, string message) => new { code, message };

    public void Dispose() => _listener.Close();
}
