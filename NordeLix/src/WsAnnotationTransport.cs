/*
 * Keeps one WebSocket to the annotation server for a room. Connect stores the join parameters and
 * starts ConnectOnceAsync, which opens a socket, sends a join message and starts a receive loop.
 * Each attempt takes a new generation number under _stateLock. Loops, timers and reconnects check
 * that number, so stale work stops once a newer attempt, a watchdog abort, Shutdown or Close has
 * bumped it. A lost connection raises OnDisconnected and schedules another attempt one second
 * later, until Close or a server error clears _shouldReconnect.
 */
using System.Buffers;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace NordeLix;

public sealed class WsAnnotationTransport : IScreenAnnotationTransport
{
    /// <summary>
    /// Fixed pause before every reconnect attempt, with no backoff, so a refusing server is retried
    /// each second.
    /// </summary>
    static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Silence limit for the watchdog while the server has not advertised pong; PongTimeoutSeconds
    /// is the tighter limit once pings keep traffic flowing.
    /// </summary>
    private const int ReceiveTimeoutSeconds = 15;
    private const int PongTimeoutSeconds = 6;
    private readonly string _serverUrl;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly object _stateLock = new();

    private ClientWebSocket? _socket;
    private Task? _receiveTask, _reconnectTask;
    private bool _closed;
    private bool _shouldReconnect;
    /// <summary>
    /// Bumped by each connect attempt, forced reconnect, Shutdown and Close; work holding an older
    /// value discards itself.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Kept so every reconnect resends the same join identity.
    /// </summary>
    private string? _roomId, _clientId, _sessionId, _roomToken;
    private int _initialSinceSeq;
    private Action? _onConnectedCb;
    private Action<NordeLixError>? _onErrorCb;

    private System.Threading.Timer? _watchdog;
    private System.Threading.Timer? _pingTimer;
    private DateTime _lastReceiveAt = DateTime.MinValue;
    private bool _pongSupported;
    /// <summary>
    /// Ping interval, replaced from the joined reply after clamping to 1000–5000 ms.
    /// </summary>
    private long _heartbeatMs = 2000L;

    /// 解析好的每一条 JSON 文本帧(含 joined)
    public Action<string>? OnAnnot { get; set; }
    /// 会话真正丢失(重连成功不再触发)
    public Action<NordeLixError>? OnDisconnected { get; set; }
    /// 供重连/心跳时读取最新 sinceSeq(水位)
    public Func<int>? SinceSeqProvider { get; set; }
    /// 远端会话被顶替:收到 session.changed 时回调(参数=新会话 sessionId)
    public Action<string>? OnSessionChanged { get; set; }

    public WsAnnotationTransport(string serverUrl)
    {
        _serverUrl = serverUrl;
    }

    public void Connect(string roomId, string clientId, string sessionId, string roomToken,
        int sinceSeq, Action onConnected, Action<NordeLixError> onError)
    {
        lock (_stateLock)
        {
            _roomId = roomId;
            _clientId = clientId;
            _sessionId = sessionId;
            _roomToken = roomToken;
            _initialSinceSeq = sinceSeq;
            _onConnectedCb = onConnected;
            _onErrorCb = onError;
            _shouldReconnect = true;
            _closed = false;
        }
        // Fire-and-forget: failures surface through logging, OnDisconnected and reconnects, not to
        // the caller.
        _ = ConnectOnceAsync();
    }

    // ---- connect pipeline ----
    async Task ConnectOnceAsync()
    {
        int myGen;
        string rid, cid, sid, token;

        lock (_stateLock)
        {
            // Nothing to do after Close or a server error, or before Connect has stored a room and
            // client.
            if (_closed || !_shouldReconnect || _roomId is null || _clientId is null) return;
            myGen = ++_generation;
            rid = _roomId; cid = _clientId; sid = _sessionId!; token = _roomToken!;
        }

        NordeLixLog.D($"annot: connect gen={myGen} room={rid} client={cid}");

        // Drops any previous socket first, so _socket never holds more than one connection.
        CloseSocket();
        ClientWebSocket socket = null!;
        try
        {
            socket = new ClientWebSocket();
            if (NordeLixApi.InsecureTls)
                socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            if (NordeLixApi.BypassProxy) socket.Options.Proxy = null;

            // A connect that takes over ten seconds is cancelled and handled like any other
            // failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(new Uri(_serverUrl), cts.Token);
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"annot: connect failed gen={myGen} {ex.Message}");
            try { socket?.Dispose(); } catch { }
            HandleFailure(myGen);
            return;
        }

        lock (_stateLock)
        {
            // Close, the watchdog or a newer attempt may have advanced the generation while
            // connecting; the fresh socket is then discarded rather than replacing a newer one.
            if (_closed || _generation != myGen) { try { socket.Dispose(); } catch { } return; }
            _socket = socket;
            _lastReceiveAt = DateTime.UtcNow;
            // Pong support is negotiated per connection, so the watchdog starts with the longer
            // timeout until joined arrives.
            _pongSupported = false;
        }

        // Prefers the provider's current watermark so a reconnect resumes from the latest
        // sequence; the value given to Connect is used only when no provider is set.
        var since = SinceSeqProvider?.Invoke() ?? _initialSinceSeq;
        using (var ms = new MemoryStream())
        {
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                writer.WriteString("type", "join");
                writer.WriteString("roomId", rid);
                writer.WriteString("clientId", cid);
                writer.WriteString("role", "annot");
                writer.WriteString("sessionId", sid ?? "");
                writer.WriteNumber("sinceSeq", since);
                writer.WriteBoolean("pong", true); // 端→端应用层心跳
                if (!string.IsNullOrEmpty(token)) writer.WriteString("roomToken", token);
                writer.WriteEndObject();
            }
            var joinMsg = Encoding.UTF8.GetString(ms.ToArray());
            // The token is masked by replacing its JSON-escaped form, which is how it appears
            // inside the serialized message.
            NordeLixLog.D("annot: join sent " + (string.IsNullOrEmpty(token) ? joinMsg : joinMsg.Replace(JsonEncodedText.Encode(token).ToString(), "***")));
            // Goes through the shared send gate, which silently drops the join if the socket is no
            // longer open.
            await SendTextCoreAsync(joinMsg);
        }

        // Started before any reply so a server that never answers the join triggers a reconnect
        // after 15 s.
        StartWatchdog();
        _receiveTask = ReceiveLoopAsync(myGen, socket);
    }

    // ---- receive ----
    async Task ReceiveLoopAsync(int gen, ClientWebSocket socket)
    {
        // Chunks of up to 16 KB accumulate in message until EndOfMessage, so larger messages still
        // arrive whole.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();

        try
        {
            // Shutdown and Close both bump the generation, so this check also ends the loop for
            // them.
            while (!_closed && CurrentGeneration() == gen && socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        throw new WebSocketException("server closed");
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // Any complete message, including binary ones that are otherwise ignored, counts
                // as liveness for the watchdog.
                Touch();
                var bytes = message.ToArray();
                message.SetLength(0);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var text = Encoding.UTF8.GetString(bytes);
                    // Types are recognized by substring match on the compact JSON form before any
                    // parsing; error is tested first so it ends the session before anything else
                    // is dispatched.
                    if (text.Contains("\"type\":\"error\"", StringComparison.Ordinal))
                    {
                        var err = ParseError(text);
                        NordeLixLog.D("annot: server error: " + err);
                        _onErrorCb?.Invoke(new NordeLixError(-1, "服务器拒绝: " + err, NordeLixErrorSource.None));
                        OnDisconnected?.Invoke(new NordeLixError(-1, err, NordeLixErrorSource.None));
                        // A server error is final: Shutdown stops reconnecting, unlike the
                        // transient failure path.
                        Shutdown(gen);
                        return;
                    }
                    if (text.Contains("\"type\":\"joined\"", StringComparison.Ordinal))
                    {
                        NordeLixLog.D($"annot: joined received gen={gen}");
                        // Example: heartbeatMs 500 becomes 1000, 8000 becomes 5000, and a missing
                        // value gives 2000.
                        var (hasPong, serverInterval) = ParseCapability(text);
                        
                        if (hasPong)
                        {
                            _pongSupported = true;
                            _heartbeatMs = serverInterval;
                            NordeLixLog.D($"annot: 启用应用层心跳 interval={serverInterval}ms,{PongTimeoutSeconds}s 无消息即重连");
                            // Restarted so the 6 s timeout takes effect now that pings keep the
                            // link busy.
                            StartWatchdog();
                            StartPingTimer();
                        }
                        // Runs on every successful join, reconnects included.
                        _onConnectedCb?.Invoke();
                    }
                    else if (text.Contains("\"type\":\"pong\"", StringComparison.Ordinal) ||
                             text.Contains("\"type\":\"ping\"", StringComparison.Ordinal))
                    {
                        // L2 应用层心跳:仅喂饱看门狗;pong 由服务器主动发/心跳节奏使然,
                        // 不回显 ping,避免和服务器形成乒乓放大。
                    }
                    else if (text.Contains("\"type\":\"session.changed\"", StringComparison.Ordinal))
                    {
                        // Unparsable JSON yields an empty session id instead of throwing.
                        var newSid = ParseSessionChanged(text);
                        NordeLixLog.D("annot: session changed -> " + newSid);
                        OnSessionChanged?.Invoke(newSid);
                    }
                    else
                    {
                        // Every other type, known or not, is passed on as raw text.
                        OnAnnot?.Invoke(text);
                    }
                }
            }

            // The loop ended without an exception, e.g. the socket left the Open state; only the
            // current generation reconnects, so a loop ended by Close or the watchdog stays quiet.
            if (CurrentGeneration() == gen) HandleFailure(gen);
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"annot: receive failure gen={gen} {ex.Message}");
            if (CurrentGeneration() == gen) HandleFailure(gen);
        }
    }

    void Shutdown(int gen)
    {
        lock (_stateLock)
        {
            // Ignores a stale loop so it cannot shut down a newer connection.
            if (_generation != gen) return;
            _shouldReconnect = false;
            _closed = true;
            _generation++; // 让 receive 循环自然观察到代际变化而退出
        }
        StopWatchdog();
        StopPingTimer();
        CloseSocket();
    }

    void Touch()
    {
        _lastReceiveAt = DateTime.UtcNow;
    }

    // ---- 重连 ----
    void HandleFailure(int gen)
    {
        // Early exit only; the generation check under the lock decides.
        if (_closed) return;
        lock (_stateLock)
        {
            if (_generation != gen) return;
        }

        StopWatchdog();
        StopPingTimer();
        // Raised for every lost connection, before the reconnect is scheduled.
        OnDisconnected?.Invoke(new NordeLixError(-1, "标注连接断开", NordeLixErrorSource.None));
        ScheduleReconnect(gen);
    }

    void ScheduleReconnect(int gen)
    {
        lock (_stateLock)
        {
            if (!_shouldReconnect || _closed || _generation != gen) return;
        }
        NordeLixLog.D($"annot: scheduleReconnect gen={gen} in {ReconnectDelay.TotalSeconds}s");
        _reconnectTask = Task.Run(async () =>
        {
            await Task.Delay(ReconnectDelay);
            lock (_stateLock)
            {
                // Checked again after the delay because Close or another failure may have
                // intervened.
                if (_closed || !_shouldReconnect || _generation != gen) return;
            }
            _ = ConnectOnceAsync();
        });
    }

    // ---- watchdog(有应用层 pong 时才换真实死链超时) ----
    void StartWatchdog()
    {
        StopWatchdog();
        // The timeout is fixed when the timer is built, so a change of _pongSupported needs a
        // restart; the timer fires at the same period it checks.
        var timeout = TimeSpan.FromSeconds(_pongSupported ? PongTimeoutSeconds : ReceiveTimeoutSeconds);
        _watchdog = new System.Threading.Timer(_ =>
        {
            if (DateTime.UtcNow - _lastReceiveAt > timeout)
            {
                NordeLixLog.D($"annot: watchdog {timeout.TotalSeconds:0}s no message, force reconnect");
                int gen;
                ClientWebSocket? socket;
                lock (_stateLock)
                {
                    // Claims a new generation and detaches the socket under the lock; Abort then
                    // makes the pending receive fail without a close handshake.
                    gen = ++_generation;
                    socket = _socket;
                    _socket = null;
                }
                try { socket?.Abort(); } catch { }
                // Passes the generation just taken, so HandleFailure accepts it while the aborted
                // loop, now stale, reports nothing more.
                HandleFailure(gen);
            }
        }, null, timeout, timeout);
    }

    void StopWatchdog()
    {
        _watchdog?.Dispose();
        _watchdog = null;
    }

    void StartPingTimer()
    {
        StopPingTimer();
        _pingTimer = new System.Threading.Timer(_ =>
        {
            if (!_pongSupported || _closed) return;
            // Stops pinging once the link is already silent past the pong timeout, leaving the
            // watchdog to reconnect.
            if (DateTime.UtcNow - _lastReceiveAt > TimeSpan.FromSeconds(PongTimeoutSeconds)) return;
            _ = SendTextCoreAsync("{\"type\":\"ping\"}");
        }, null, TimeSpan.FromMilliseconds(_heartbeatMs), TimeSpan.FromMilliseconds(_heartbeatMs));
    }

    void StopPingTimer()
    {
        _pingTimer?.Dispose();
        _pingTimer = null;
    }

    int CurrentGeneration()
    {
        lock (_stateLock) return _generation;
    }

    // ---- send ----
    public void SendAnnot(string json)
    {
        _ = SendTextCoreAsync(json);
    }

    async Task SendTextCoreAsync(string json)
    {
        // Serializes sends, since a ClientWebSocket allows only one outstanding send at a time.
        await _sendGate.WaitAsync();
        try
        {
            ClientWebSocket? socket;
            lock (_stateLock) { socket = _socket; }
            // Messages sent while disconnected are dropped, not queued.
            if (socket is null || socket.State != WebSocketState.Open) return;

            var bytes = Encoding.UTF8.GetBytes(json);
            // A send still pending after ten seconds is cancelled and only logged; it does not
            // trigger a reconnect.
            using var sendCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await socket.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                sendCts.Token);
        }
        catch (OperationCanceledException ex)
        {
            NordeLixLog.D("annot: send timeout " + ex.Message);
        }
        catch (Exception ex)
        {
            NordeLixLog.D("annot: send failed " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    // ---- close ----
    void CloseSocket()
    {
        // Detaches the socket first so senders stop using it; a close handshake is attempted only
        // in states that allow one, waiting up to two seconds, and every error is swallowed.
        var ws = _socket;
        _socket = null;
        try
        {
            if (ws is not null)
            {
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                        ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token).GetAwaiter().GetResult();
                ws.Dispose();
            }
        }
        catch { }
    }

    public void Close()
    {
        NordeLixLog.D("annot: transport close() called");
        lock (_stateLock)
        {
            _shouldReconnect = false;
            _generation++; // 让 receive 循环自然观察到代际变化
            _closed = true;
        }
        // Public callbacks are cleared so nothing reaches the owner after Close.
        OnAnnot = null;
        OnDisconnected = null;
        OnSessionChanged = null;
        StopWatchdog();
        StopPingTimer();
        // Run on the thread pool because CloseSocket can block for up to two seconds.
        _ = Task.Run(CloseSocket);
    }

    static string ParseSessionChanged(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("sessionId", out var v) ? v.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    static (bool pong, long heartbeatMs) ParseCapability(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var pong = root.TryGetProperty("pong", out var p) && p.ValueKind == JsonValueKind.True;
            // Only a JSON true enables pong; a heartbeatMs that is absent, non-numeric or outside
            // Int64 falls back to 2000 before clamping.
            var interval = root.TryGetProperty("heartbeatMs", out var h) && h.ValueKind == JsonValueKind.Number && h.TryGetInt64(out var hb) ? hb : 2000L;
            return (pong, Math.Clamp(interval, 1000L, 5000L));
        }
        catch (JsonException) { return (false, 2000L); }
    }

    static string ParseError(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Falls back to "unauthorized" for a missing or null message and for unparsable JSON.
            return doc.RootElement.TryGetProperty("message", out var v) ? v.GetString() ?? "unauthorized" : "unauthorized";
        }
        catch (JsonException) { return "unauthorized"; }
    }
}
