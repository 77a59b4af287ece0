/*
 * Keeps one client WebSocket connection. Connect starts ConnectAsync without waiting for it. On
 * success it raises Opened and starts a send loop and a receive loop on the thread pool, both on
 * the same socket. Outgoing messages go into a locked, bounded queue, and a semaphore wakes the
 * send loop once per enqueued item. An invalid address, a timeout, a failed handshake, a server
 * close, an oversized message or a send error raises Closed at most once, and Closed is suppressed
 * after Close has been called.
 */
namespace BrivoDor.Meeting;

// 信令 WebSocket(客户端)
// - ConnectAsync:建立连接(异步做)
// - 收到文本 → TextReceived;收到二进制 → BinaryReceived
// - 发送:排队后台写
// - 连接失败/断开:调 Closed 回调(线程池线程),调用方通过 Dispatcher 处理
// - Close:主动断开(发送 close 帧)
public sealed class MeetingSocket : IDisposable
{
    /// <summary>
    /// The encoded bytes plus the frame type to send them as.
    /// </summary>
    private readonly record struct SendItem(byte[] Data, bool Binary);

    /// <summary>
    /// When the queue reaches this count, Enqueue makes room by dropping binary messages first.
    /// </summary>
    private const int MaxQueuedMessages = 512;
    /// <summary>
    /// Limit for one incoming message after its fragments are joined.
    /// </summary>
    private const int MaxReceiveBytes = 8 * 1024 * 1024;
    private readonly object _gate = new();
    private readonly Queue<SendItem> _queue = new();
    private readonly SemaphoreSlim _queueSignal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private System.Net.WebSockets.ClientWebSocket? _socket;
    private Task? _sendTask;
    private Task? _receiveTask;
    /// <summary>
    /// Set only by Close. Enqueue, NotifyClosed and both loops check it.
    /// </summary>
    private bool _closedByUs;
    /// <summary>
    /// A 0/1 flag flipped with Interlocked, so Closed fires once even if ConnectAsync and both
    /// loops all fail.
    /// </summary>
    private int _closedNotified;

    /// <summary>
    /// False while connecting, and after Close because Close clears _socket.
    /// </summary>
    public bool IsOpen => _socket?.State == System.Net.WebSockets.WebSocketState.Open;

    public event Action? Opened;
    public event Action<string>? TextReceived;
    public event Action<byte[]>? BinaryReceived;
    public event Action<string>? Closed;

    public void Connect(string url)
    {
        // 异步连接,不等待结果
        _ = ConnectAsync(url);
    }

    private async Task ConnectAsync(string url)
    {
        try
        {
            // This check runs before the first await, so for a bad address Closed is raised
            // synchronously on the thread that called Connect.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            {
                NotifyClosed("会议地址无效");
                return;
            }
            var socket = new System.Net.WebSockets.ClientWebSocket();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // The socket is stored before the handshake so that a Close during connecting can
            // abort it.
            _socket = socket;
            // The timeout is linked to _cts, so Close also cancels a handshake in progress. That
            // cancellation reaches NotifyClosed, which stays silent because Close has already set
            // _closedByUs.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            await socket.ConnectAsync(uri, timeout.Token).ConfigureAwait(false);
            NordeLix.NordeLixLog.D("meeting ws: connected " + uri.GetLeftPart(UriPartial.Path));
            // Opened runs before either loop starts. Messages sent from the handler wait in the
            // queue, and the semaphore count is kept, so the send loop picks them up once it
            // starts.
            Opened?.Invoke();
            _sendTask = Task.Run(() => SendLoopAsync(socket));
            _receiveTask = Task.Run(() => ReceiveLoopAsync(socket));
        }
        catch (OperationCanceledException)
        {
            NotifyClosed("会议连接超时");
        }
        catch (Exception ex)
        {
            NotifyClosed("会议连接失败:" + ex.Message);
        }
    }

    public void SendText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Enqueue(new SendItem(System.Text.Encoding.UTF8.GetBytes(text), false));
    }

    public void SendBinary(byte[] data)
    {
        if (data == null || data.Length == 0) return;
        Enqueue(new SendItem(data, true));
    }

    private void Enqueue(SendItem item)
    {
        lock (_gate)
        {
            // After Close, messages are dropped silently and the semaphore is not released.
            if (_closedByUs || _cts.IsCancellationRequested) return;
            // Overflow policy: with 512 items queued and the first binary item at index 3, that
            // item is removed and the new one makes 512 again.
            if (_queue.Count >= MaxQueuedMessages)
            {
                var pending = _queue.ToList();
                int binaryIndex = pending.FindIndex(x => x.Binary);
                if (binaryIndex < 0)
                {
                    // A full queue of text refuses a new binary item but accepts a text item, so
                    // text can push the queue past 512.
                    if (item.Binary) return;
                }
                else
                {
                    pending.RemoveAt(binaryIndex);
                    _queue.Clear();
                    // Rebuilding the queue removes one entry and keeps the other entries in their
                    // original order.
                    foreach (var queued in pending) _queue.Enqueue(queued);
                }
            }
            _queue.Enqueue(item);
        }
        // A release also follows an overflow removal, so the semaphore count can run ahead of the
        // queue; the send loop's empty check absorbs the extra wake-ups. Close may already have
        // disposed the semaphore, hence the catch.
        try { _queueSignal.Release(); }
        catch (ObjectDisposedException) { }
        catch (SemaphoreFullException) { }
    }

    private async Task SendLoopAsync(System.Net.WebSockets.ClientWebSocket socket)
    {
        try
        {
            while (!_cts.IsCancellationRequested && socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                await _queueSignal.WaitAsync(_cts.Token).ConfigureAwait(false);
                SendItem item;
                lock (_gate)
                {
                    // An extra wake-up finds an empty queue and goes back to waiting.
                    if (_queue.Count == 0) continue;
                    item = _queue.Dequeue();
                }
                var type = item.Binary
                    ? System.Net.WebSockets.WebSocketMessageType.Binary
                    : System.Net.WebSockets.WebSocketMessageType.Text;
                // Each item is sent as one complete message. Only this loop sends, so data frames
                // never interleave.
                await socket.SendAsync(new ArraySegment<byte>(item.Data), type, true, _cts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A cancellation ends the loop silently; any other send error reports the disconnect
            // unless Close caused it.
            if (!_closedByUs) NotifyClosed("会议连接已断开:" + ex.Message);
        }
    }

    private async Task ReceiveLoopAsync(System.Net.WebSockets.ClientWebSocket socket)
    {
        // The 64 KB buffer is reused for every read, and fragments are appended to message until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var message = new System.IO.MemoryStream();
        string closeReason = "会议连接已断开";
        try
        {
            while (!_cts.IsCancellationRequested && socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                System.Net.WebSockets.WebSocketReceiveResult result;
                try
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Only Close cancels _cts, and it sets _closedByUs first, so the finally block
                    // stays silent on this path.
                    return;
                }
                catch (Exception ex)
                {
                    closeReason = "会议连接已断开:" + ex.Message;
                    return;   // 连接断开
                }
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                {
                    // The server's close description becomes the reason reported to Closed.
                    closeReason = string.IsNullOrWhiteSpace(result.CloseStatusDescription)
                        ? "会议连接已断开"
                        : result.CloseStatusDescription!;
                    return;
                }
                message.Write(buffer, 0, result.Count);
                // Checked after each append, so the limit applies to the joined size. 128 full 64
                // KB reads make exactly 8 MB and pass; a 129th read crosses the limit.
                if (message.Length > MaxReceiveBytes)
                {
                    closeReason = "会议消息过大,已断开连接";
                    return;
                }
                if (!result.EndOfMessage) continue;
                var data = message.ToArray();
                // Clears the stream so the next message starts empty.
                message.SetLength(0);
                if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Text)
                {
                    var text = System.Text.Encoding.UTF8.GetString(data);
                    // With no subscriber the message is dropped. Handlers run on this loop's
                    // thread, so a slow handler delays the next read, and a handler exception is
                    // only logged.
                    if (TextReceived == null) continue;
                    try { TextReceived(text); }
                    catch (Exception ex) { NordeLix.NordeLixLog.D("meeting ws: text handler error " + ex.Message); }
                }
                else if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Binary)
                {
                    if (BinaryReceived == null) continue;
                    try { BinaryReceived(data); }
                    catch (Exception ex) { NordeLix.NordeLixLog.D("meeting ws: binary handler error " + ex.Message); }
                }
            }
        }
        finally
        {
            // Every way out of the loop passes through here, so one reason is reported.
            if (!_closedByUs) NotifyClosed(closeReason);
        }
    }

    private void NotifyClosed(string reason)
    {
        if (_closedByUs) return;
        // The first reason wins; later calls return here.
        if (Interlocked.Exchange(ref _closedNotified, 1) != 0) return;
        try { Closed?.Invoke(reason); }
        catch (Exception ex) { NordeLix.NordeLixLog.D("meeting ws: closed handler error " + ex.Message); }
    }

    public void Close()
    {
        // A repeat call, including one from Dispose, returns immediately.
        if (_closedByUs) return;
        // Set before cancelling so that the loops and NotifyClosed see it when cancellation wakes
        // them.
        _closedByUs = true;
        try { _cts.Cancel(); } catch (Exception) { }
        var socket = _socket;
        // Cleared first so IsOpen turns false at once.
        _socket = null;
        try
        {
            if (socket?.State == System.Net.WebSockets.WebSocketState.Open)
            {
                // Only an open socket gets a NormalClosure frame with the text "leave". The task
                // is not awaited, and Abort follows right after.
                socket.CloseOutputAsync(
                    System.Net.WebSockets.WebSocketCloseStatus.NormalClosure,
                    "leave",
                    CancellationToken.None);
            }
        }
        catch (Exception) { }
        try { socket?.Abort(); } catch (Exception) { }
        try { socket?.Dispose(); } catch (Exception) { }
        // Once the semaphore is disposed, a late Release in Enqueue hits ObjectDisposedException,
        // which Enqueue catches.
        try { _queueSignal.Dispose(); } catch (Exception) { }
        _cts.Dispose();
    }

    public void Dispose() => Close();
}
