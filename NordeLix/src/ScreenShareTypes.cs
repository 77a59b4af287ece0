/*
 * Defines the data exchanged by screen sharing: records that identify a shareable window or
 * display, a settings object that carries the room, role and transport plus capture parameters,
 * and two contracts. The transport contract connects to a room and sends frames, sizes and audio.
 * Incoming frames, resizes, disconnects and share changes reach the consumer through callback
 * properties it assigns. Audio, resync and the audio callback have no-op default bodies, so a
 * transport that lacks them still compiles. Every delegate method also has an empty default body,
 * so an implementer overrides only the events it handles.
 */
using System;
using System.Windows;
using Windows.Graphics.Capture;

namespace NordeLix;

/// <summary>
/// Id is a native-sized integer, and AppName is empty unless given.
/// </summary>
public sealed record ShareWindow(string Title, nint Id, string AppName = "");

/// <summary>
/// Frame holds the display bounds as an integer rectangle; IsPrimary is false unless passed.
/// </summary>
public sealed record ShareDisplay(nint Id, string Title, Int32Rect Frame, bool IsPrimary = false);

/// <summary>画面共享配置：房间、角色、共享源（窗口 / 采集项 / 显示器）、传输与采集参数。</summary>
public sealed class ScreenShareConfig
{
    /// <summary>
    /// RoomId, Role and Transport are init-only, so they are fixed once the constructor sets them;
    /// the capture fields below can change afterwards.
    /// </summary>
    public string RoomId { get; init; }
    public ScreenShareRole Role { get; init; }
    /// <summary>
    /// MinFrameRate and MaxFrameRate have no initializer, so they stay 0 unless set, unlike
    /// FrameRate, which starts at 5.
    /// </summary>
    public int MinFrameRate { get; set; }
    public int MaxFrameRate { get; set; }
    /// <summary>
    /// Three share-source fields (window id, capture item, display id); nothing in this class
    /// checks that only one of them is set.
    /// </summary>
    public nint ShareWindowId { get; set; }
    public GraphicsCaptureItem? ShareItem { get; set; }
    public nint ShareDisplayId { get; set; }
    /// <summary>
    /// Both start null, yet Connect takes non-nullable strings, so they need values before being
    /// passed there.
    /// </summary>
    public string? SessionId { get; set; }
    public string? RoomToken { get; set; }
    public IScreenShareTransport Transport { get; init; }
    public int Width { get; set; } = 1536;
    public int Height { get; set; } = 864;
    public int FrameRate { get; set; } = 5;
    public bool ShareAudio { get; set; } = true;

    public ScreenShareConfig(string roomId, ScreenShareRole role, IScreenShareTransport transport)
    {
        RoomId = roomId;
        Role = role;
        Transport = transport;
    }
}

// MARK: - 回调（= ScreenShareDelegate，全部 default）

/// <summary>画面共享委托回调，全部为空默认实现。</summary>
public interface IScreenShareDelegate
{
    /// <summary>共享窗口边框：null = 整屏/非共享/框读取失败</summary>
    void DidTrackWindowFrame(IScreenShare screenShare, Int32Rect? frame)
    {
    }

    /// <summary>发送端共享启动(= iOS didConnect)</summary>
    void DidConnect(IScreenShare screenShare, string roomId)
    {
    }

    void DidError(IScreenShare screenShare, NordeLixError error)
    {
    }

    void DidStart(IScreenShare screenShare)
    {
    }

    void DidStop(IScreenShare screenShare)
    {
    }

    void DidDisconnect(IScreenShare screenShare, NordeLixError reason)
    {
    }

    /// <summary>帧尺寸变化</summary>
    void DidResize(IScreenShare screenShare, int width, int height)
    {
    }

    void DidStartRemoteShare(IScreenShare screenShare, string sessionId)
    {
    }

    void DidEndRemoteShare(IScreenShare screenShare, string sessionId)
    {
    }

    void DidReplaceShare(IScreenShare screenShare, string oldSessionId, string newSessionId)
    {
    }

    /// <summary>采集端帧率自适应上报(= iOS didUpdateFrameRate)：目标 fps / 实际 fps / 运动能量 /
    /// 拥塞抑制是否在压</summary>
    void DidUpdateFrameRate(IScreenShare screenShare, int targetFps, double achievedFps,
        double motionEnergy, bool congestionHeld)
    {
    }

    /// <summary>采集健康（= iOS didUpdateCaptureHealth）</summary>
    void DidUpdateCaptureHealth(IScreenShare screenShare, bool healthy, string reason)
    {
    }

    /// <summary>收端画面健康(= iOS didUpdateReceiveHealth)</summary>
    void DidUpdateReceiveHealth(IScreenShare screenShare, bool healthy, string reason)
    {
    }

    /// <summary>共享音频到达（= iOS didReceiveShareAudio）：PCM S16LE interleaved。
    /// 宿主可用 <see cref="ShareAudioPlayer"/> 播放</summary>
    void DidReceiveShareAudio(IScreenShare screenShare, byte[] pcm, int sampleRate, int channels)
    {
    }
}
