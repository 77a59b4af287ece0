namespace NordeLix;

/// <summary>画面共享的媒体传输抽象（= iOS ScreenShareTransport 对齐）。</summary>
public interface IScreenShareTransport
{
    /// <summary>
    /// The outcome is reported through the callbacks, not a return value: onConnected on success,
    /// onError with the failure.
    /// </summary>
    void Connect(string roomId, ScreenShareRole role, string sessionId, string roomToken,
        Action onConnected, Action<NordeLixError> onError);

    void SendFrame(byte[] data);
    void SendSize(int width, int height);
    /// <summary>声音侧注入(= iOS RelaySession.sendAudio)。传输不支持时空实现(下位默认)</summary>
    void SendAudio(byte[] data) { }
    /// <summary>收到一帧发送端的帧数据</summary>
    Action<byte[]> OnFrame { get; set; }
    /// <summary>
    /// OnResize delivers width then height, the same order as SendSize.
    /// </summary>
    Action<int, int> OnResize { get; set; }
    Action<NordeLixError> OnDisconnected { get; set; }
    Action<string> OnShareStarted { get; set; }
    Action<string> OnShareEnded { get; set; }
    /// <summary>
    /// Carries two session ids, matching the old/new pair of DidReplaceShare.
    /// </summary>
    Action<string, string> OnShareReplaced { get; set; }
    void Close();

    /// <summary>请求发送端重发 size+关键帧(= iOS requestResync)。传输不支持时空实现(下位默认)</summary>
    void RequestResync() { }
    /// <summary>声音数据接收回调(= iOS onAudio)。传输不支持时吞掉(下位默认)</summary>
    Action<byte[]>? OnAudio { get => null; set { } }
}
