/*
 * Declares app-wide types: the chat display modes and the replay video host interface.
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
