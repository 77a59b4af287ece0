/*
 * Wraps a Flyleaf Player for replay playback, exposing position, duration, speed and mute as
 * milliseconds and plain values. A process-wide engine is started once, under a lock, before the
 * first player is created. If that or player creation fails, the error is kept and reported
 * through Failed on the next Open. Flyleaf callbacks are posted to the UI dispatcher as Opened,
 * Failed and Ended, each suppressed after Dispose. Property access goes through Try helpers, so a
 * throwing engine yields defaults instead of exceptions.
 */
using System.Windows;
using System.Windows.Threading;
using FlyleafLib;
using FlyleafLib.MediaPlayer;
using NordeLix;

namespace BrivoDor;

/// <summary>
/// 回放播放器 (Flyleaf): 支持倍速/静音/seek。
/// </summary>
public sealed class ReplayMediaPlayer : IDisposable
{
    /// <summary>
    /// This lock object is shared by all instances, so concurrent constructors cannot both reach
    /// Engine.Start.
    /// </summary>
    private static readonly object EngineGate = new();
    private static bool _engineStarted;
    private readonly Dispatcher _dispatcher;
    private string _engineError = "";
    private bool _disposed;
    private Player? _player;
    private string _url = "";

    public event Action<ReplayMediaPlayer, long>? Opened;
    public event Action<string>? Failed;
    public event Action? Ended;

    public ReplayMediaPlayer()
    {
        // Captured at construction so events raised on Flyleaf threads can be posted back here.
        // Without a WPF Application, the constructing thread's dispatcher is used.
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        try
        {
            EnsureEngine();
            _player = new Player();
            _player.OpenCompleted += OnOpenCompleted;
            _player.PlaybackStopped += OnPlaybackStopped;
            _player.Audio.Volume = 100;
        }
        catch (Exception ex)
        {
            _engineError = "回放播放器初始化失败:" + ex.Message;
            NordeLixLog.D("replay player init failed: " + ex);
        }
    }

    public Player? NativePlayer => _player;
    public bool IsAudioOnly { get; private set; }

    /// <summary>
    /// Flyleaf reports times in ticks, and dividing by TicksPerMillisecond converts them:
    /// 50,000,000 ticks gives 5000 ms. The result is 0 when there is no player or the read throws.
    /// </summary>
    public long DurationMs => _player is null ? 0 : Try(() => _player.Duration / TimeSpan.TicksPerMillisecond, 0L);

    public long PositionMs
    {
        get => _player is null ? 0 : Try(() => _player.CurTime / TimeSpan.TicksPerMillisecond, 0L);
        set
        {
            if (_player is null) return;
            // A negative seek is clamped to 0 before being converted back to ticks.
            Try(() => _player.CurTime = Math.Max(0, value) * TimeSpan.TicksPerMillisecond);
        }
    }

    public float Speed
    {
        // Reads as 1 when there is no player or the read throws.
        get => _player is null ? 1f : (float)Try(() => _player.Speed, 1.0);
        set
        {
            if (_player is null) return;
            // The value is clamped to the range 0.125–16, so a request of 32 becomes 16.
            Try(() => _player.Speed = Math.Clamp(value, 0.125f, 16f));
        }
    }

    public bool IsMuted
    {
        get => _player is not null && Try(() => _player.Audio.Mute, false);
        set
        {
            if (_player is null) return;
            Try(() => _player.Audio.Mute = value);
        }
    }

    /// <summary>纯音频 Tile 不打开视频轨。</summary>
    public void Open(string url, bool audioOnly)
    {
        // Url and mode are stored before the null check so that the failure log still shows the
        // url. The open runs asynchronously: its outcome arrives through OnOpenCompleted, and this
        // method only catches synchronous throws.
        IsAudioOnly = audioOnly;
        _url = url;
        if (_player is null)
        {
            RaiseFailed(_engineError.Length > 0 ? _engineError : "回放播放器未初始化");
            return;
        }

        try
        {
            _player.OpenAsync(url, true, !audioOnly, true, false);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex.Message);
        }
    }

    public void Play()
    {
        if (_player is not null) Try(() => _player.Play());
    }

    public void Pause()
    {
        if (_player is not null) Try(() => _player.Pause());
    }

    public void Stop()
    {
        if (_player is not null) Try(() => _player.Stop());
    }

    private void OnOpenCompleted(object? sender, OpenCompletedArgs e)
    {
        if (_disposed) return;
        if (!e.Success)
        {
            RaiseFailed(e.Error ?? "打开失败");
            return;
        }

        // Duration is read on the callback thread before posting, so the Opened handler receives
        // the value from the moment the open completed.
        var duration = DurationMs;
        _dispatcher.BeginInvoke(() =>
        {
            if (!_disposed) Opened?.Invoke(this, duration);
        });
    }

    private void OnPlaybackStopped(object? sender, PlaybackStoppedArgs e)
    {
        if (_disposed) return;
        if (!e.Success)
        {
            RaiseFailed(e.Error ?? "播放停止");
            return;
        }

        // A successful stop raises Ended only when the player status is Ended; any other
        // successful stop raises nothing.
        if (_player is not null && _player.Status == Status.Ended)
            _dispatcher.BeginInvoke(() =>
            {
                if (!_disposed) Ended?.Invoke();
            });
    }

    private void RaiseFailed(string message)
    {
        // Logging happens synchronously. The disposed check runs again when the posted action
        // executes, because Dispose may be called in between.
        NordeLixLog.D("replay media failed: url=" + SafeUrl(_url) + " err=" + message);
        _dispatcher.BeginInvoke(() =>
        {
            if (!_disposed) Failed?.Invoke(message);
        });
    }

    private static void EnsureEngine()
    {
        lock (EngineGate)
        {
            // Engine.IsLoaded covers an engine already started elsewhere in the process, so Start
            // is not called twice.
            if (_engineStarted || Engine.IsLoaded)
            {
                _engineStarted = true;
                return;
            }

            NordeLixLog.D("replay flyleaf engine starting ffmpeg=" + AppContext.BaseDirectory);
            Engine.Start(new EngineConfig
            {
                FFmpegPath = AppContext.BaseDirectory,
            });
            _engineStarted = true;
            NordeLixLog.D("replay flyleaf engine started");
        }
    }

    /// <summary>
    /// Setting _disposed first makes callbacks already queued on the dispatcher drop their events.
    /// Handlers are detached before the player is disposed, and a second call returns early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_player is not null)
        {
            try { _player.OpenCompleted -= OnOpenCompleted; } catch { }
            try { _player.PlaybackStopped -= OnPlaybackStopped; } catch { }
            var player = _player;
            Try(() => player.Dispose());
        }
    }

    private static void Try(Action action)
    {
        try { action(); }
        catch (Exception)
        {
            // 引擎已卸载时属性访问可能抛异常,不影响应用生命周期。
        }
    }

    private static T Try<T>(Func<T> func, T fallback)
    {
        try { return func(); }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// The logged url is capped at 96 characters plus an ellipsis; shorter urls are logged whole.
    /// </summary>
    private static string SafeUrl(string url)
    {
        // 记录前缀仍能看到具体服务器/粗略类型,不把完整签名 URL 落盘。
        return url.Length <= 96 ? url : url[..96] + "…";
    }
}
