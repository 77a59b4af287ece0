/*
 * Shared helpers for the classroom window: diagnostic switches read once from the command line, a
 * reusable text brush, connection-state labels, and small methods that queue engine callbacks onto
 * the UI dispatcher, pass annotation JSON to the meeting engine and log a hosted overlay's window
 * rectangle.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NordeLix;
using MediaColor = global::System.Windows.Media.Color;
using Point = global::System.Windows.Point;
using Size = global::System.Windows.Size;
using BrivoDor.UI;

namespace BrivoDor;

public partial class ClassroomWindow : Window, INordeLixEngineDelegate, IScreenShareDelegate, IScreenAnnotationDelegate
{
    // 诊断开关：命令行加 `-noScreenRender` 跳过全部屏幕内容渲染，
    // `-noShareAudioPlayback` 单独跳过画面共享音频播放。
    // 生产零开销（命令行无此参数时为常量）。
    private static readonly bool NoScreenRender =
        Environment.GetCommandLineArgs().Contains("-noScreenRender", StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each switch is checked on its own and ignores letter case, so "-NOSCREENRENDER" also
    /// matches.
    /// </summary>
    private static readonly bool NoShareAudioPlayback =
        Environment.GetCommandLineArgs().Contains("-noShareAudioPlayback", StringComparer.OrdinalIgnoreCase);

    // 在线成员文本色（常值可复用静态 Brush）
    private static readonly Brush OnlineParticipantsNormalBrush = new SolidColorBrush(MediaColor.FromRgb(158, 168, 178));

    /// <summary>
    /// Any state outside the five listed ones shows the unknown label.
    /// </summary>
    private static string StateText(ConnectionState s) => s switch
    {
        ConnectionState.Disconnected => "未连接",
        ConnectionState.Connecting => "连接中",
        ConnectionState.Connected => "已连接",
        ConnectionState.Reconnecting => "重连中",
        ConnectionState.Failed => "失败",
        _ => "未知",
    };

    /// <summary>
    /// Gives 1 when uid differs from _remoteUid and 0 when it matches.
    /// </summary>
    private int IsNotRemoteUid(uint uid) => uid != _remoteUid ? 1 : 0;

    private void PostSpeakingStateChanged()
    {
        // BeginInvoke queues the handler without waiting, so the calling thread is not blocked.
        Dispatcher.BeginInvoke(new Action(OnSpeakingStateChanged));
    }

    private void PostRemoteJoined(User user)
    {
        // The lambda captures user, so the queued handler gets that same reference.
        Dispatcher.BeginInvoke(new Action(() => OnRemoteJoinedForDanmaku(user)));
    }

    private void ForwardAnnotationData(string json)
    {
        (_engine as ClassroomMeetingEngine)?.PublishAnnotationData(json);
    }

    internal static void LogOverlayHost(string name, nint parent, nint host)
    {
        Win32.RECT rect = default;
        Win32.GetWindowRect(host, ref rect);
        // The handle is logged in hexadecimal.
        NordeLixLog.D($"overlay: {name}视频 hwnd=0x{host.ToInt64():X} visible={Win32.IsWindowVisible(host)} "
            + $"rect={rect.Left},{rect.Top},{rect.Right},{rect.Bottom} size={rect.Width}x{rect.Height}");
    }
}
