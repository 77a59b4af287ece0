// Stand-in for the LiveKit .NET SDK (not served by any registry): only the members the
// application calls. There is no media server behind it: ConnectAsync opens a room that holds just
// the local participant (identity and name read from the access token's claims), publishing keeps
// the tracks on that participant, and remote media never arrives. Remote streams therefore wait
// until they are cancelled or disposed.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using LiveKit.Proto;

namespace LiveKit.Rtc
{
    public sealed class RoomOptions
    {
        public bool AdaptiveStream { get; set; }
        public bool Dynacast { get; set; }
        public bool AutoSubscribe { get; set; }
    }

    public sealed class Room
    {
        private readonly ConcurrentDictionary<string, RemoteParticipant> _remote = new(StringComparer.Ordinal);

        public LocalParticipant LocalParticipant { get; private set; } = new("", "");
        public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => _remote;
        public bool IsConnected { get; private set; }

        public event EventHandler<RemoteParticipant>? ParticipantConnected;
        public event EventHandler<RemoteParticipant>? ParticipantDisconnected;
        public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;
        public event EventHandler<TrackSubscribedEventArgs>? TrackUnsubscribed;
        public event EventHandler<TrackPublicationEventArgs>? TrackUnpublished;
        public event EventHandler<TrackPublicationEventArgs>? TrackMuted;
        public event EventHandler<TrackPublicationEventArgs>? TrackUnmuted;
        public event EventHandler<Participant>? ParticipantMetadataChanged;
        public event EventHandler<Participant>? ParticipantNameChanged;
        public event EventHandler<Participant>? ParticipantAttributesChanged;
        public event EventHandler<ActiveSpeakersChangedEventArgs>? ActiveSpeakersChanged;
        public event EventHandler<ConnectionQualityChangedEventArgs>? ConnectionQualityChanged;
        public event EventHandler<DataReceivedEventArgs>? DataReceived;
        public event EventHandler? Reconnecting;
        public event EventHandler? Reconnected;
        public event EventHandler? Disconnected;

        public Task ConnectAsync(string url, string token, RoomOptions options, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
                throw new ArgumentException("LiveKit url must be ws:// or wss://", nameof(url));
            var claims = ReadClaims(token);
            var identity = claims.TryGetValue("sub", out var sub) ? sub : "";
            if (identity.Length == 0) throw new ArgumentException("access token has no identity", nameof(token));
            LocalParticipant = new LocalParticipant(identity, claims.TryGetValue("name", out var name) ? name : identity);
            LocalParticipant.Changed = kind => Raise(kind, LocalParticipant);
            IsConnected = true;
            ConnectionQualityChanged?.Invoke(this, new ConnectionQualityChangedEventArgs(LocalParticipant, ConnectionQuality.QualityExcellent));
            return Task.CompletedTask;
        }

        public Task DisconnectAsync()
        {
            if (!IsConnected) return Task.CompletedTask;
            IsConnected = false;
            foreach (var p in _remote.Values) ParticipantDisconnected?.Invoke(this, p);
            _remote.Clear();
            Disconnected?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }

        private void Raise(string kind, Participant p)
        {
            switch (kind)
            {
                case "metadata": ParticipantMetadataChanged?.Invoke(this, p); break;
                case "name": ParticipantNameChanged?.Invoke(this, p); break;
                case "attributes": ParticipantAttributesChanged?.Invoke(this, p); break;
            }
        }

        /// <summary>The token is a JWT; its middle part is base64url JSON whose string claims are read.</summary>
        private static Dictionary<string, string> ReadClaims(string token)
        {
            var parts = (token ?? "").Split('.');
            if (parts.Length != 3) throw new ArgumentException("access token is not a JWT", nameof(token));
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String) result[prop.Name] = prop.Value.GetString() ?? "";
            return result;
        }
    }

    public abstract class Participant
    {
        private protected readonly ConcurrentDictionary<string, TrackPublication> Publications = new(StringComparer.Ordinal);

        private protected Participant(string identity, string name)
        {
            Identity = identity;
            Name = name;
        }

        public string Identity { get; }
        public string? Name { get; private protected set; }
        public string? Metadata { get; private protected set; }
        public IReadOnlyDictionary<string, string> Attributes { get; private protected set; } = new Dictionary<string, string>();
        public IReadOnlyDictionary<string, TrackPublication> TrackPublications => Publications;
    }

    public sealed class RemoteParticipant : Participant
    {
        public RemoteParticipant(string identity, string name) : base(identity, name) { }
    }

    public sealed class LocalParticipant : Participant
    {
        private int _nextSid;

        internal LocalParticipant(string identity, string name) : base(identity, name) { }

        internal Action<string>? Changed;

        public Task<TrackPublication> PublishTrackAsync(Track track, TrackPublishOptions options, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var publication = new TrackPublication($"TR_{Interlocked.Increment(ref _nextSid)}", track.Name, options.Source) { Track = track };
            track.Publication = publication;
            Publications[publication.Sid] = publication;
            return Task.FromResult(publication);
        }

        public Task UnpublishTrackAsync(string sid)
        {
            if (Publications.TryRemove(sid, out var publication) && publication.Track is { } track) track.Publication = null;
            return Task.CompletedTask;
        }

        public Task PublishDataAsync(byte[] data, DataPublishOptions options)
        {
            ArgumentNullException.ThrowIfNull(data);
            ArgumentNullException.ThrowIfNull(options);
            return Task.CompletedTask;
        }

        public Task SetMetadataAsync(string metadata)
        {
            Metadata = metadata;
            Changed?.Invoke("metadata");
            return Task.CompletedTask;
        }

        public Task SetNameAsync(string name)
        {
            Name = name;
            Changed?.Invoke("name");
            return Task.CompletedTask;
        }

        public Task SetAttributesAsync(IDictionary<string, string> attributes)
        {
            var merged = new Dictionary<string, string>(Attributes);
            foreach (var kv in attributes) merged[kv.Key] = kv.Value;
            Attributes = merged;
            Changed?.Invoke("attributes");
            return Task.CompletedTask;
        }
    }

    public class TrackPublication
    {
        internal TrackPublication(string sid, string name, TrackSource source)
        {
            Sid = sid;
            Name = name;
            Source = source;
        }

        public string Sid { get; }
        public string Name { get; }
        public TrackSource Source { get; }
        public Track? Track { get; internal set; }
        public bool IsMuted => Track?.Muted ?? false;
        /// <summary>No native object stands behind a publication here.</summary>
        internal Internal.FfiHandle Handle { get; } = new();
    }

    public sealed class RemoteTrackPublication : TrackPublication
    {
        internal RemoteTrackPublication(string sid, string name, TrackSource source) : base(sid, name, source) { }

        public bool IsSubscribed { get; private set; }
        public void SetSubscribed(bool subscribed) => IsSubscribed = subscribed;
    }

    public abstract class Track : IDisposable
    {
        private protected Track(string name) => Name = name;

        public string Name { get; }
        public bool Muted { get; private set; }
        internal TrackPublication? Publication { get; set; }

        public void Mute() => Muted = true;
        public void Unmute() => Muted = false;
        public virtual void Dispose() { }
    }

    /// <summary>A subscribed remote track; without a server no frame is ever written to it.</summary>
    public sealed class RemoteTrack : Track
    {
        internal RemoteTrack(string name) : base(name) { }

        internal readonly Channel<object> Frames = Channel.CreateUnbounded<object>();
    }

    public sealed class LocalVideoTrack : Track
    {
        private LocalVideoTrack(string name, VideoSource source) : base(name) => Source = source;

        public VideoSource Source { get; }
        public static LocalVideoTrack Create(string name, VideoSource source) => new(name, source);
    }

    public sealed class LocalAudioTrack : Track
    {
        private LocalAudioTrack(string name, AudioSource source) : base(name) => Source = source;

        public AudioSource Source { get; }
        public static LocalAudioTrack Create(string name, AudioSource source) => new(name, source);
    }

    public sealed class TrackPublishOptions
    {
        public TrackSource Source { get; set; }
        public bool Simulcast { get; set; }
        public DegradationPreference DegradationPreference { get; set; }
        public VideoEncodingOptions? VideoEncoding { get; set; }
        public AudioEncodingOptions? AudioEncoding { get; set; }
    }

    public sealed class VideoEncodingOptions
    {
        public uint MaxBitrate { get; set; }
        public uint MaxFramerate { get; set; }
    }

    public sealed class AudioEncodingOptions { public uint MaxBitrate { get; set; } }

    public sealed class DataPublishOptions
    {
        public string Topic { get; set; } = "";
        public bool Reliable { get; set; }
    }

    public sealed class VideoSource : IDisposable
    {
        public VideoSource(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
        /// <summary>The last captured frame and its timestamp in microseconds.</summary>
        public VideoFrame? LastFrame { get; private set; }
        public long LastTimestampUs { get; private set; }

        public void CaptureFrame(VideoFrame frame, long timestampUs)
        {
            LastFrame = frame;
            LastTimestampUs = timestampUs;
        }

        public void Dispose() => LastFrame = null;
    }

    public sealed class AudioSource : IDisposable
    {
        public AudioSource(int sampleRate, int channels, int queueMs)
        {
            SampleRate = sampleRate;
            Channels = channels;
            QueueMs = queueMs;
        }

        public int SampleRate { get; }
        public int Channels { get; }
        public int QueueMs { get; }
        public long CapturedSamples { get; private set; }

        public void CaptureFrame(AudioFrame frame)
        {
            if (frame.SampleRate <= 0) throw new ArgumentException("bad sample rate");
            CapturedSamples += frame.SamplesPerChannel;
        }

        public void Dispose() { }
    }

    public sealed class VideoFrame
    {
        private VideoFrame(int width, int height, VideoBufferType type)
        {
            Width = width;
            Height = height;
            Type = type;
            DataBytes = new byte[width * height * 4];
        }

        public int Width { get; }
        public int Height { get; }
        public VideoBufferType Type { get; }
        public byte[] DataBytes { get; }
        public Span<byte> DataMutable => DataBytes;

        public static VideoFrame Create(int width, int height, VideoBufferType type) => new(width, height, type);
    }

    public sealed class AudioFrame
    {
        public AudioFrame(short[] samples, int sampleRate, int channels, int samplesPerChannel, object? userData)
            : this(ToBytes(samples), sampleRate, channels, samplesPerChannel, userData) { }

        public AudioFrame(byte[] pcm16, int sampleRate, int channels, int samplesPerChannel, object? userData)
        {
            DataBytes = pcm16;
            SampleRate = sampleRate;
            Channels = channels;
            SamplesPerChannel = samplesPerChannel;
        }

        public byte[] DataBytes { get; }
        public int SampleRate { get; }
        public int Channels { get; }
        public int SamplesPerChannel { get; }

        private static byte[] ToBytes(short[] samples)
        {
            var bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    public readonly record struct VideoFrameEvent(VideoFrame Frame, long TimestampUs);

    public readonly record struct AudioFrameEvent(AudioFrame Frame);

    /// <summary>Reads the frames of one kind that arrive on a remote track.</summary>
    public abstract class FrameStream<TEvent> : IDisposable where TEvent : struct
    {
        private readonly RemoteTrack _track;
        private readonly CancellationTokenSource _disposed = new();

        private protected FrameStream(RemoteTrack track) => _track = track;

        /// <summary>Waits for the next frame; null once the stream is disposed.</summary>
        public async ValueTask<TEvent?> ReadAsync(CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            try
            {
                while (true)
                    if (await _track.Frames.Reader.ReadAsync(linked.Token).ConfigureAwait(false) is TEvent ev) return ev;
            }
            catch (OperationCanceledException) when (_disposed.IsCancellationRequested) { return null; }
        }

        public void Dispose() => _disposed.Cancel();
    }

    public sealed class VideoStream : FrameStream<VideoFrameEvent>
    {
        private VideoStream(RemoteTrack track) : base(track) { }

        public static VideoStream FromTrack(RemoteTrack track, VideoBufferType format, int capacity) => new(track);
    }

    public sealed class AudioStream : FrameStream<AudioFrameEvent>
    {
        private AudioStream(RemoteTrack track) : base(track) { }

        public static AudioStream FromTrack(RemoteTrack track, uint sampleRate, uint channels, object? options,
            int capacity, object? noiseCancellation, object? userData) => new(track);
    }

    public interface IAudioStreamSource
    {
        ValueTask<AudioFrame?> ReadAsync(CancellationToken cancellationToken);
    }

    /// <summary>Sums one frame from each stream into a 16-bit frame of the given size.</summary>
    public sealed class AudioMixer : IDisposable
    {
        private readonly uint _sampleRate;
        private readonly uint _channels;
        private readonly int _samplesPerFrame;
        private readonly TimeSpan _streamTimeout;
        private readonly List<IAudioStreamSource> _streams = new();

        public AudioMixer(uint sampleRate, uint channels, int samplesPerFrame, int streamTimeoutMs, int capacity)
        {
            _sampleRate = sampleRate;
            _channels = channels;
            _samplesPerFrame = samplesPerFrame;
            _streamTimeout = TimeSpan.FromMilliseconds(streamTimeoutMs);
        }

        public void AddStream(IAudioStreamSource source) { lock (_streams) _streams.Add(source); }
        public void RemoveStream(IAudioStreamSource source) { lock (_streams) _streams.Remove(source); }

        public void Dispose() { lock (_streams) _streams.Clear(); }

        /// <summary>Null when no stream gave a frame within the timeout.</summary>
        public async ValueTask<AudioFrame?> ReadAsync(CancellationToken cancellationToken)
        {
            IAudioStreamSource[] streams;
            lock (_streams) streams = _streams.ToArray();
            var mix = new int[_samplesPerFrame * (int)_channels];
            bool any = false;
            foreach (var stream in streams)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(_streamTimeout);
                AudioFrame? frame;
                try { frame = await stream.ReadAsync(timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { continue; }
                if (frame == null) continue;
                any = true;
                for (int i = 0; i < mix.Length && i * 2 + 1 < frame.DataBytes.Length; i++)
                    mix[i] += BitConverter.ToInt16(frame.DataBytes, i * 2);
            }
            if (!any) return null;
            var samples = new short[mix.Length];
            for (int i = 0; i < mix.Length; i++) samples[i] = (short)Math.Clamp(mix[i], short.MinValue, short.MaxValue);
            return new AudioFrame(samples, (int)_sampleRate, (int)_channels, _samplesPerFrame, null);
        }
    }

    public sealed class TrackSubscribedEventArgs : EventArgs
    {
        public TrackSubscribedEventArgs(RemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
        {
            Track = track;
            Publication = publication;
            Participant = participant;
        }

        public RemoteTrack Track { get; }
        public RemoteTrackPublication Publication { get; }
        public RemoteParticipant Participant { get; }
    }

    public sealed class TrackPublicationEventArgs : EventArgs
    {
        public TrackPublicationEventArgs(TrackPublication publication, Participant participant)
        {
            Publication = publication;
            Participant = participant;
        }

        public TrackPublication Publication { get; }
        public Participant Participant { get; }
    }

    public sealed class ActiveSpeakersChangedEventArgs : EventArgs
    {
        public ActiveSpeakersChangedEventArgs(IReadOnlyList<Participant> speakers) => Speakers = speakers;
        public IReadOnlyList<Participant> Speakers { get; }
    }

    public sealed class ConnectionQualityChangedEventArgs : EventArgs
    {
        public ConnectionQualityChangedEventArgs(Participant participant, ConnectionQuality quality)
        {
            Participant = participant;
            Quality = quality;
        }

        public Participant Participant { get; }
        public ConnectionQuality Quality { get; }
    }

    public sealed class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(byte[] data, RemoteParticipant? participant, string topic)
        {
            Data = data;
            Participant = participant;
            Topic = topic;
        }

        public byte[] Data { get; }
        public RemoteParticipant? Participant { get; }
        public string Topic { get; }
    }
}
