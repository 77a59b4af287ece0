/*
 * Declares app-wide types: the update action and phase enums, chat display modes, replay-minutes
 * states, markdown block kinds, video pointer events, the replay video host interface and
 * KeyCenter's server constants.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using NordeLix;
using BrivoDor.Meeting;
using BrivoDor.Room;

namespace BrivoDor;

public enum AppUpdateAction
{
    None,
    ForceDownload,
    ForceReady,
    ForceManual,
    OptionalDownload,
    OptionalReady,
    OptionalManual,
}

public enum AppUpdatePhase
{
    Idle,
    Checking,
    Downloading,
    Downloaded,
    Manual,
    Dismissed,
}

public enum ChatSurfaceMode
{
    Lines,
    Bubbles,
}

/// <summary>回放播放器的视频宿主。</summary>
public interface ITileVideoHost
{
    void SetPlayer(ReplayMediaPlayer player);
}

/// <summary>
/// These are const fields, so their values are compiled into every assembly that references them,
/// and those assemblies must be rebuilt as well after a change.
/// </summary>
public static class KeyCenter
{
    // 直接写死。换环境 / 换服务器必须改这几处并重编。
    public const string RelayServerUrl = "wss://vmedia.example";
    public const string RelayAuthBase = "https://v.example";
    public const string BizServerUrl = "https://vbizserver.example";
    public const string MeetingWebUrl = "https://vmedia.example";
    public const string AppVersion = "0.3.64";
}

public enum VideoPointerKind
{
    Wheel,
    LeftDown,
    Move,
    LeftUp,
}
