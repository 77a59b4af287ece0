/*
 * Maintains one WebSocket link to a screen-share relay server for a room, as sender or receiver,
 * and reconnects after failures. Connect stores the room parameters and starts ConnectOnceAsync.
 * That method opens a socket, queues a JSON join message on a bounded channel, and starts a single
 * send loop and a receive loop, plus a receive watchdog for receivers. A generation counter
 * guarded by _stateLock ties each socket, loop and timer to one attempt; anything that bumps it (a
 * new attempt, Close, Shutdown, a watchdog timeout) makes older loops stop and their failures be
 * ignored. Incoming binary messages become video or tagged audio frames, and text messages become
 * join, error, resize and share-state callbacks.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace NordeLix;

public sealed class WsScreenShareTransport : IScreenShareTransport
{
    /// <summary>
    /// First byte of a binary message that marks it as audio; any other binary message is handed on
    /// whole as a video frame.
    /// </summary>
    private const byte TagAudio = 2;
    /// <summary>
    /// Serves as both the watchdog's tick period and its silence limit, so a gap is noticed on the
    /// first tick that finds more than 15 s since the last message, which can be up to about 30 s
    /// after it began.
    /// </summary>
    private const int ReceiveTimeoutSeconds = 15;
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Capacity of each send channel; when it is full, the oldest queued message is dropped,
    /// whether it is binary or text.
    /// </summary>
    private const int SendQueueCapacity = 32;
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    private readonly string _serverUrl;
    private readonly object _stateLock = new();

    private ClientWebSocket? _socket;
    private Task? _receiveTask;
    private Task? _reconnectTask;
    private Channel<OutMsg>? _sendQueue;
    private Task? _sendTask;
    private bool _closed;
    /// <summary>
    /// Close and Shutdown clear this and set _closed; Connect sets it again and clears _closed.
    /// </summary>
    private bool _shouldReconnect;
    /// <summary>
    /// Incremented by every attempt, Close, Shutdown and watchdog timeout; each loop and reconnect
    /// captures its value and stops acting once the field moves on.
    /// </summary>
    private int _generation;
    private string? _roomId;
    private ScreenShareRole? _role;
    private string? _sessionId;
    private string? _roomToken;
    private Action? _onConnectedCb;
    private Action<NordeLixError>? _onErrorCb;

    private System.Threading.Timer? _watchdog;
    private DateTime _lastReceiveAt = DateTime.MinValue;
    private long _lastDropLogMs;
    /// <summary>
    /// Counts binary messages only: bytes are added when queued and subtracted when dequeued or
    /// dropped by the channel.
    /// </summary>
    private long _pendingBytes; // 发送队列字节总数
    private int _audioFrames;
    public Action<byte[]>? OnAudio { get; set; }

    private void BumpAudioFrames(int bytes)
    {
        int n = Interlocked.Increment(ref _audioFrames);
        // Logs frames 1, 251, 501 and so on, because n % 250 == 1 only for those counts.
        if (n % 250 == 1) NordeLixLog.D($"share: 收到投屏音频帧 #{n} bytes={bytes} onAudio={OnAudio != null}");
    }

    public Action<byte[]>? OnFrame { get; set; }
    public Action<int, int>? OnResize { get; set; }
    public Action<NordeLixError>? OnDisconnected { get; set; }
    public Action<string>? OnShareStarted { get; set; }
    public Action<string>? OnShareEnded { get; set; }
    public Action<string, string>? OnShareReplaced { get; set; }

    public WsScreenShareTransport(string serverUrl)
    {
        _serverUrl = serverUrl;
    }

    /// <summary>
    /// Returns at once; success is reported later through onConnected when the server answers
    /// "joined", and failure through onError or OnDisconnected.
    /// </summary>
    public void Connect(
        string roomId,
        ScreenShareRole role,
        string sessionId,
        string roomToken,
        Action onConnected,
        Action<NordeLixError> onError)
    {
        lock (_stateLock)
        {
            _roomId = roomId;
            _role = role;
            _sessionId = sessionId;
            _roomToken = roomToken;
            _onConnectedCb = onConnected;
            _onErrorCb = onError;
            _shouldReconnect = true;
            _closed = false;
        }

        _ = ConnectOnceAsync();
    }

    private async Task ConnectOnceAsync()
    {
        int myGen;
        string? rid;
        ScreenShareRole role;
        string? sid;
        string? token;

        lock (_stateLock)
        {
            // No attempt is made after Close or Shutdown, or before Connect has supplied a room
            // and role.
            if (_closed || !_shouldReconnect || _roomId is null || _role is null) return;
            // Claiming a new generation here makes the previous attempt's loops, timer and pending
            // reconnect stale.
            myGen = ++_generation;
            rid = _roomId;
            role = _role.Value;
            sid = _sessionId;
            token = _roomToken;
        }

        NordeLixLog.D($"ws: connect gen={myGen} room={rid} role={(role == ScreenShareRole.Sender ? "sender" : "receiver")}");
        // Tears down the previous socket and send pipeline first; this can block for up to about 2
        // s waiting for the send task and 2 s more for the close handshake.
        CloseSocket();

        ClientWebSocket socket = null!;
        try
        {
            socket = new ClientWebSocket();
            if (NordeLixApi.InsecureTls)
                socket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            if (NordeLixApi.BypassProxy)
                socket.Options.Proxy = null;

            // After 10 s the connect is cancelled, which lands in the catch below and schedules a
            // retry.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(new Uri(_serverUrl), cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"ws: connect failed gen={myGen} {ex.Message}");
            try { socket?.Dispose(); } catch { }
            // With this still-current generation, HandleFailure posts OnDisconnected and retries
            // after ReconnectDelay.
            HandleFailure(myGen, null);
            return;
        }

        Channel<OutMsg> queue;
        lock (_stateLock)
        {
            // If Close or a newer attempt happened during the await, the fresh socket is discarded
            // instead of replacing the current one.
            if (_closed || _generation != myGen)
            {
                try { socket.Dispose(); } catch { }
                return;
            }
            _socket = socket;
            _lastReceiveAt = DateTime.UtcNow;
            // SingleReader + 受限容量，发送端打满时丢最旧帧而不是阻塞网络
            queue = Channel.CreateBounded<OutMsg>(new BoundedChannelOptions(SendQueueCapacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            }, dropped => { if (!dropped.Text) Interlocked.Add(ref _pendingBytes, -dropped.Data.Length); });
            // The count restarts at zero for the new queue; bytes still counted for the old queue
            // are not carried over.
            Interlocked.Exchange(ref _pendingBytes, 0);
        }

        // join 排队为首条消息，发送循环按序下发
        string payload;
        using (var ms = new MemoryStream())
        {
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                writer.WriteString("type", "join");
                writer.WriteString("roomId", rid);
                writer.WriteString("role", role == ScreenShareRole.Sender ? "sender" : "receiver");
                if (!string.IsNullOrEmpty(sid)) writer.WriteString("sessionId", sid);
                if (!string.IsNullOrEmpty(token)) writer.WriteString("roomToken", token);
                writer.WriteEndObject();
            }
            payload = Encoding.UTF8.GetString(ms.ToArray());
        }
        // The token is masked in its JSON-escaped form, so the replacement matches exactly what
        // the writer emitted.
        NordeLixLog.D("ws: join sent " + (string.IsNullOrEmpty(token) ? payload : payload.Replace(JsonEncodedText.Encode(token).ToString(), "***")));
        var joinBytes = Encoding.UTF8.GetBytes(payload);
        // Written before the send loop starts, so join is the first message on this socket; the
        // new channel is empty, so the write succeeds.
        queue.Writer.TryWrite(new OutMsg(joinBytes, Text: true));
        lock (_stateLock)
        {
            // Published only while still current; otherwise SendFrame and SendText keep seeing the
            // previous value or null.
            if (!_closed && _generation == myGen) _sendQueue = queue;
        }

        _sendTask = SendLoopAsync(myGen, socket, queue);
        StartWatchdog(role);
        _receiveTask = ReceiveLoopAsync(myGen, socket);
    }

    private async Task ReceiveLoopAsync(int gen, ClientWebSocket socket)
    {
        // Messages larger than 64 KiB arrive in several chunks that are appended to message until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();

        try
        {
            // The loop ends when the transport closes, a newer generation exists, or the socket
            // leaves Open.
            while (!_closed && CurrentGeneration() == gen && socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)
                    .ConfigureAwait(false);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A server close frame is treated as a failure, so the catch below calls
                    // HandleFailure and a reconnect follows.
                    throw new WebSocketException("server closed");
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                // Every complete message, binary or text, counts as liveness for the watchdog.
                Touch();
                var data = message.ToArray();
                message.SetLength(0);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var text = Encoding.UTF8.GetString(data);
                    // Substring matching only recognises compact JSON with no space after the
                    // colon.
                    if (text.Contains("\"type\":\"error\"", StringComparison.Ordinal))
                    {
                        var msg = ParseError(text);
                        NordeLixLog.D("ws: server error: " + msg);
                        UiThread.Post(() =>
                        {
                            _onErrorCb?.Invoke(new NordeLixError(-1, "服务器拒绝: " + msg, NordeLixErrorSource.None));
                            OnDisconnected?.Invoke(new NordeLixError(-1, msg, NordeLixErrorSource.None));
                        });
                        // A server error is final: Shutdown clears reconnection and marks the
                        // transport closed, so unlike other failures there is no retry.
                        Shutdown(gen);
                        return;
                    }
                    if (text.Contains("\"type\":\"joined\"", StringComparison.Ordinal))
                    {
                        NordeLixLog.D($"ws: joined received gen={gen}");
                        // Fires on every "joined", so onConnected runs again after each successful
                        // reconnect.
                        UiThread.Post(() => _onConnectedCb?.Invoke());
                    }
                    else
                    {
                        // A resize message is also passed to DispatchShareEvent, which has no case
                        // for "resize" and ignores it.
                        if (TryParseResize(text, out int w, out int h))
                        {
                            UiThread.Post(() => OnResize?.Invoke(w, h));
                        }
                        // 共享状态消息在 UI 线程上分发
                        UiThread.Post(() => DispatchShareEvent(text));
                    }
                }
                else if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // Audio and frame callbacks run on this receive thread, not the UI thread; a
                    // one-byte message holding only the tag is treated as a frame.
                    if (data.Length > 1 && data[0] == TagAudio)
                    {
                        var ab = new byte[data.Length - 1];
                        Buffer.BlockCopy(data, 1, ab, 0, ab.Length);
                        BumpAudioFrames(ab.Length);
                        OnAudio?.Invoke(ab);
                    }
                    else
                    {
                        OnFrame?.Invoke(data);
                    }
                }
            }

            // A quiet exit because the socket left Open is handled as a failure when this loop is
            // still current.
            if (CurrentGeneration() == gen)
            {
                HandleFailure(gen, null);
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"ws: receive failure gen={gen} {ex.Message}");
            if (CurrentGeneration() == gen)
            {
                HandleFailure(gen, ex);
            }
        }
    }

    /// <summary>
    /// Acts only if gen is still current, so a superseded loop cannot shut down a newer connection.
    /// </summary>
    private void Shutdown(int gen)
    {
        lock (_stateLock)
        {
            if (_generation != gen) return;
            _shouldReconnect = false;
            _closed = true;
            _generation++;
        }
        StopWatchdog();
        CloseSocket();
    }

    private void Touch()
    {
        // Written without the lock and read by the watchdog timer thread.
        _lastReceiveAt = DateTime.UtcNow;
        // 不能在收到消息后清 watchdog：periodic timer 一旦被销毁就再也不会检查。
        // 改为：watchdog 15s 频率检查，超过 15s 收不到任何消息时强制断开重连。
    }

    private void HandleFailure(int gen, Exception? ex)
    {
        // Ignoring stale generations means only the loop or timer that owns the current attempt
        // reports a disconnect.
        if (_closed) return;
        lock (_stateLock)
        {
            if (_generation != gen) return;
        }
        StopWatchdog();

        UiThread.Post(() =>
        {
            OnDisconnected?.Invoke(new NordeLixError(-1, "屏幕共享连接断开", NordeLixErrorSource.None));
        });

        ScheduleReconnect(gen);
    }

    private void ScheduleReconnect(int gen)
    {
        // 不在这里 CloseSocket。HandleFailure 调用前 receive-loop 已经退出，
        // 由 ConnectOnceAsync 自己 CloseSocket。
        lock (_stateLock)
        {
            if (!_shouldReconnect || _closed || _generation != gen) return;
        }

        NordeLixLog.D($"ws: scheduleReconnect gen={gen} in {ReconnectDelay.TotalSeconds}s");
        // The wait runs on the thread pool; the checks are repeated after the delay because Close
        // or a newer attempt may have happened meanwhile.
        _reconnectTask = Task.Run(async () =>
        {
            await Task.Delay(ReconnectDelay).ConfigureAwait(false);
            lock (_stateLock)
            {
                if (_closed || !_shouldReconnect || _generation != gen) return;
            }
            _ = ConnectOnceAsync();
        });
    }

    private void StartWatchdog(ScreenShareRole role)
    {
        StopWatchdog();
        // Senders run without a watchdog, so a silent sender link is noticed only through send or
        // receive errors.
        if (role != ScreenShareRole.Receiver)
        {
            return;
        }

        // The first check comes 15 s after the timer starts and then every 15 s.
        _watchdog = new System.Threading.Timer(_ =>
        {
            if (DateTime.UtcNow - _lastReceiveAt > TimeSpan.FromSeconds(ReceiveTimeoutSeconds))
            {
                NordeLixLog.D($"ws: watchdog {ReceiveTimeoutSeconds}s no message, force reconnect");
                int gen;
                ClientWebSocket? s;
                lock (_stateLock)
                {
                    // Bumping the generation before aborting makes the old receive loop ignore its
                    // own failure, so HandleFailure runs once, with this new value, and schedules
                    // the reconnect.
                    gen = ++_generation;
                    s = _socket;
                    _socket = null;
                }
                try { s?.Abort(); } catch { }
                HandleFailure(gen, null);
            }
        }, null, TimeSpan.FromSeconds(ReceiveTimeoutSeconds), TimeSpan.FromSeconds(ReceiveTimeoutSeconds));
    }

    private void StopWatchdog()
    {
        _watchdog?.Dispose();
        _watchdog = null;
    }

    private int CurrentGeneration()
    {
        lock (_stateLock)
        {
            return _generation;
        }
    }

    /// <summary>
    /// Text selects the WebSocket message type and also marks the message as not counted in
    /// _pendingBytes.
    /// </summary>
    private readonly record struct OutMsg(byte[] Data, bool Text);

    // 唯一发送循环。WebSocket 不支持并发 SendAsync，所有出站帧（二进制视频帧、ping、resize、resync、
    // join）都串到这条循环；队列有界（DropOldest），发送端打满时丢最旧的 P 帧而不是阻塞网络线程。
    private async Task SendLoopAsync(int gen, ClientWebSocket socket, Channel<OutMsg> queue)
    {
        try
        {
            // Ends when StopSendPipeline completes the writer and the remaining items are drained,
            // or on a break below.
            await foreach (var out0 in queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                int curGen;
                lock (_stateLock) curGen = _generation;
                if (curGen != gen || _closed) break;
                // Subtracted before sending, so the count covers only messages still waiting in
                // the channel.
                if (!out0.Text) Interlocked.Add(ref _pendingBytes, -out0.Data.Length);
                // 给每次 SendAsync 一个 10s 超时，超时时 abort 掉让 receive-loop 把 HandleFailure 推走（升级为重连）
                using var ct = new CancellationTokenSource(SendTimeout);
                try
                {
                    await socket.SendAsync(new ArraySegment<byte>(out0.Data),
                        out0.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, ct.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    NordeLixLog.D($"ws: send timeout gen={gen}, abort socket for reconnect");
                    // Aborting makes the pending ReceiveAsync fail, so reconnection goes through
                    // the receive loop's failure path.
                    try { socket.Abort(); } catch { }
                    break;
                }
                catch (Exception ex)
                {
                    NordeLixLog.D($"ws: send failed gen={gen} {ex.GetType().Name}: {ex.Message}");
                    // Other send errors end the loop without aborting, leaving detection of the
                    // broken link to the receive loop or watchdog.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            NordeLixLog.D($"ws: send loop exit gen={gen} {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void LogSendDrop()
    {
        long now = Environment.TickCount64;
        // At most one log line per 2000 ms: drops at 1000 ms and 2500 ms after the last log are
        // silent, and one at 3000 ms is logged.
        if (now - _lastDropLogMs < 2000) return;
        _lastDropLogMs = now;
        NordeLixLog.D("ws: send queue full, dropping oldest frame (link congested)");
    }

    public void SendAudio(byte[] data)
    {
        if (data.Length == 0) return;
        // Layout is the tag followed by the payload; a 960-byte input becomes a 961-byte packet.
        var packet = new byte[data.Length + 1];
        packet[0] = TagAudio;
        Buffer.BlockCopy(data, 0, packet, 1, data.Length);
        SendFrame(packet);
    }

    public void SendFrame(byte[] data)
    {
        Channel<OutMsg>? queue;
        lock (_stateLock) queue = _sendQueue;
        // Before the first connection is set up, or after Close, frames are discarded without
        // error.
        if (queue == null) return;
        // 发送端队列满则丢最旧帧（关键帧请求会让接收端自恢复）
        if (queue.Reader.Count >= SendQueueCapacity) LogSendDrop();
        // With DropOldest, TryWrite succeeds while the writer is open and returns false once
        // completed, so only accepted bytes are counted.
        try { if (queue.Writer.TryWrite(new OutMsg(data, Text: false))) Interlocked.Add(ref _pendingBytes, data.Length); }
        catch { }
    }

    /// <summary>发送队列中尚未发出的字节总数，用于调度器背压。</summary>
    public long SendQueueBytes => Interlocked.Read(ref _pendingBytes);

    public void RequestResync()
    {
        NordeLixLog.D("transport requestResync (receiver asks for current GOP)");
        SendText("{\"type\":\"resync\"}");
    }

    public void SendSize(int width, int height)
    {
        // Example: 1280 and 720 give {"type":"resize","width":1280,"height":720}.
        SendText($"{{\"type\":\"resize\",\"width\":{width},\"height\":{height}}}");
    }

    private void SendText(string text)
    {
        Channel<OutMsg>? queue;
        lock (_stateLock) queue = _sendQueue;
        if (queue == null) return;
        try { queue.Writer.TryWrite(new OutMsg(Encoding.UTF8.GetBytes(text), Text: true)); }
        catch { }
    }

    /// <summary>
    /// Clearing the fields under the lock first means concurrent senders find no queue; completing
    /// the writer lets the loop drain what remains and exit, waited on for up to 2 s.
    /// </summary>
    private void StopSendPipeline()
    {
        Channel<OutMsg>? q;
        Task? st;
        lock (_stateLock)
        {
            q = _sendQueue;
            st = _sendTask;
            _sendQueue = null;
            _sendTask = null;
        }
        try { q?.Writer.TryComplete(); } catch { }
        if (st != null)
        {
            try { st.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
    }

    private void CloseSocket()
    {
        StopSendPipeline(); // 先停止发送泵，避免泵对已释放/坏掉的 socket 继续 SendAsync
        var socket = _socket;
        _socket = null;
        try
        {
            // The close handshake is tried only in Open or CloseReceived, with a 2 s limit; any
            // other state just disposes, and all errors are swallowed.
            if (socket is not null &&
                (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived))
            {
                using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct.Token)
                    .GetAwaiter().GetResult();
            }
            socket?.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The state change happens synchronously under the lock; the network teardown runs on the
    /// thread pool so Close returns without waiting for it.
    /// </summary>
    public void Close()
    {
        NordeLixLog.D("ws: transport close() called");
        ScreenShareRole? role;
        ClientWebSocket? socket;
        lock (_stateLock)
        {
            role = _role;
            _shouldReconnect = false;
            _generation++;
            _closed = true;
            socket = _socket;
        }

        // A UI post already queued finds these callbacks null and does nothing.
        OnFrame = null;
        OnResize = null;
        OnDisconnected = null;
        OnShareStarted = null;
        OnShareEnded = null;
        OnShareReplaced = null;
        StopWatchdog();
        // stop + SendAsync 都做超时收敛，避免 Close 后 stop 帧卡 adapter
        Task.Run(() =>
        {
            StopSendPipeline(); // 先停发送泵，避免与下面的 SendAsync 并发 + 幽灵泵发送
            // The stop message goes straight onto the socket, not through the queue, after the
            // send loop has been stopped, so no two SendAsync calls overlap.
            if (role == ScreenShareRole.Sender && socket != null && socket.State == WebSocketState.Open)
            {
                try
                {
                    using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"type\":\"stop\"}")),
                        WebSocketMessageType.Text, true, ct.Token).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    NordeLixLog.D("ws: 发送 stop 帧失败(超时/取消): " + ex.Message);
                }
            }
            CloseSocket();
        });
    }

    /// <summary>
    /// Returns "unauthorized" when the text is not JSON or the message property is absent or null.
    /// </summary>
    private static string ParseError(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("message", out var m)
                ? m.GetString() ?? "unauthorized"
                : "unauthorized";
        }
        catch (JsonException)
        {
            return "unauthorized";
        }
    }

    private static bool TryParseResize(string text, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A message with no type property still counts as a resize if it carries width and
            // height.
            if (root.TryGetProperty("type", out var t) && t.GetString() != "resize") return false;
            if (!root.TryGetProperty("width", out var w) || w.ValueKind != JsonValueKind.Number || !w.TryGetInt32(out width)) return false;
            if (!root.TryGetProperty("height", out var h) || h.ValueKind != JsonValueKind.Number || !h.TryGetInt32(out height)) return false;
            // Non-positive sizes are rejected; for example, width 0 with height 720 returns false.
            return width > 0 && height > 0;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Runs on the UI thread; unknown types and non-JSON text are ignored, and a missing session id
    /// is passed as an empty string.
    /// </summary>
    private void DispatchShareEvent(string text)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                case "share.started":
                    {
                        string sid = root.TryGetProperty("sessionId", out var s) ? s.GetString() ?? "" : "";
                        NordeLixLog.D("ws: share.started sid=" + sid);
                        OnShareStarted?.Invoke(sid);
                        break;
                    }
                case "share.ended":
                    {
                        string sid = root.TryGetProperty("sessionId", out var s) ? s.GetString() ?? "" : "";
                        NordeLixLog.D("ws: share.ended sid=" + sid);
                        OnShareEnded?.Invoke(sid);
                        break;
                    }
                case "share.replaced":
                    {
                        // For a replacement, oldSessionId names the previous share and sessionId
                        // the new one; both are handed to OnShareReplaced in that order.
                        string old = root.TryGetProperty("oldSessionId", out var o) ? o.GetString() ?? "" : "";
                        string cur = root.TryGetProperty("sessionId", out var s2) ? s2.GetString() ?? "" : "";
                        NordeLixLog.D("ws: share.replaced old=" + old + " new=" + cur);
                        OnShareReplaced?.Invoke(old, cur);
                        break;
                    }
            }
        }
        catch (System.Text.Json.JsonException) { /* 非 JSON 或格式不符：忽略 */ }
    }
}
