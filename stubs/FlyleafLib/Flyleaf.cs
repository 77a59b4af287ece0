// Stand-in for the FlyleafLib media player (not served by any registry): only the members the
// application calls. Opening probes the media with FFmpeg (FFmpeg.AutoGen) for its duration;
// playback is a clock that advances the position at the chosen speed and stops at the end. No
// picture or sound is rendered: FlyleafHost is an empty WPF element holding the player.
using FFmpeg.AutoGen;

namespace FlyleafLib
{
    public sealed class EngineConfig
    {
        public string FFmpegPath { get; set; } = "";
    }

    public static class Engine
    {
        public static bool IsLoaded { get; private set; }

        public static void Start(EngineConfig config)
        {
            if (!string.IsNullOrEmpty(config.FFmpegPath)) ffmpeg.RootPath = config.FFmpegPath;
            IsLoaded = true;
        }
    }
}

namespace FlyleafLib.MediaPlayer
{
    public enum Status { Stopped, Opening, Paused, Playing, Ended, Failed }

    public sealed class OpenCompletedArgs : EventArgs
    {
        public bool Success => Error == null;
        public string? Error { get; init; }
    }

    public sealed class PlaybackStoppedArgs : EventArgs
    {
        public bool Success => Error == null;
        public string? Error { get; init; }
    }

    public sealed class AudioSettings
    {
        public int Volume { get; set; } = 100;
        public bool Mute { get; set; }
    }

    public sealed class Player : IDisposable
    {
        private readonly object _gate = new();
        private Timer? _clock;
        private long _curTime;
        private long _lastTick;
        private int _openGeneration;

        public event EventHandler<OpenCompletedArgs>? OpenCompleted;
        public event EventHandler<PlaybackStoppedArgs>? PlaybackStopped;

        public AudioSettings Audio { get; } = new();
        public Status Status { get; private set; } = Status.Stopped;
        /// <summary>Length of the open media in ticks.</summary>
        public long Duration { get; private set; }
        public double Speed { get; set; } = 1.0;

        /// <summary>Position in ticks; set to seek.</summary>
        public long CurTime
        {
            get { lock (_gate) return _curTime; }
            set { lock (_gate) _curTime = Math.Clamp(value, 0, Math.Max(Duration, 0)); }
        }

        public void OpenAsync(string url, bool defaultPlaylist, bool defaultVideo, bool defaultAudio, bool defaultSubtitles)
        {
            if (!Engine.IsLoaded) throw new InvalidOperationException("Engine.Start has not been called");
            Stop();
            int generation = Interlocked.Increment(ref _openGeneration);
            Status = Status.Opening;
            Task.Run(() =>
            {
                string? error = null;
                long duration = 0;
                try { duration = Probe(url); }
                catch (Exception ex) { error = ex.Message; }
                if (generation != Volatile.Read(ref _openGeneration)) return;
                Duration = duration;
                Status = error == null ? Status.Paused : Status.Failed;
                OpenCompleted?.Invoke(this, new OpenCompletedArgs { Error = error });
            });
        }

        private static unsafe long Probe(string url)
        {
            AVFormatContext* ctx = null;
            int rc = ffmpeg.avformat_open_input(&ctx, url, null, null);
            if (rc < 0) throw new InvalidOperationException("cannot open media (" + rc + ")");
            try
            {
                rc = ffmpeg.avformat_find_stream_info(ctx, null);
                if (rc < 0) throw new InvalidOperationException("cannot read stream info (" + rc + ")");
                return ctx->duration > 0 ? ctx->duration * TimeSpan.TicksPerSecond / ffmpeg.AV_TIME_BASE : 0;
            }
            finally { ffmpeg.avformat_close_input(&ctx); }
        }

        public void Play()
        {
            if (Status is not (Status.Paused or Status.Ended)) return;
            lock (_gate)
            {
                if (Status == Status.Ended) _curTime = 0;
                _lastTick = Environment.TickCount64;
                Status = Status.Playing;
                _clock ??= new Timer(_ => Advance(), null, 100, 100);
            }
        }

        public void Pause()
        {
            lock (_gate)
            {
                if (Status != Status.Playing) return;
                AdvanceLocked();
                Status = Status.Paused;
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _clock?.Dispose();
                _clock = null;
                _curTime = 0;
                if (Status is Status.Playing or Status.Paused) Status = Status.Stopped;
            }
        }

        private void Advance()
        {
            bool ended;
            lock (_gate)
            {
                if (Status != Status.Playing) return;
                ended = AdvanceLocked();
                if (ended)
                {
                    Status = Status.Ended;
                    _clock?.Dispose();
                    _clock = null;
                }
            }
            if (ended) PlaybackStopped?.Invoke(this, new PlaybackStoppedArgs());
        }

        private bool AdvanceLocked()
        {
            long now = Environment.TickCount64;
            _curTime += (long)((now - _lastTick) * TimeSpan.TicksPerMillisecond * Speed);
            _lastTick = now;
            if (Duration <= 0 || _curTime < Duration) return false;
            _curTime = Duration;
            return true;
        }

        public void Dispose()
        {
            Interlocked.Increment(ref _openGeneration);
            Stop();
        }
    }
}

namespace FlyleafLib.Controls.WPF
{
    public class FlyleafHost : System.Windows.Controls.ContentControl
    {
        public MediaPlayer.Player? Player { get; set; }
    }
}

// Named by an alias in one application file; none of its members is used.
namespace FlyleafLib.MediaFramework.MediaDecoder { public sealed class Decoder { } }
