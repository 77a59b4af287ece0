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
