// Stand-in for the LiveKit .NET SDK (not served by any registry): the protocol enums and the FFI
// request/response shapes the application uses. There is no native FFI library behind it; see
// Rtc.cs for the room itself.
namespace LiveKit.Proto
{
    public enum ConnectionQuality { QualityPoor, QualityGood, QualityExcellent, QualityLost }

    public enum TrackSource { SourceUnknown, SourceCamera, SourceMicrophone, SourceScreenshare, SourceScreenshareAudio }

    public enum VideoBufferType { Rgba, Abgr, Argb, Bgra, Rgb24, I420 }

    public enum DegradationPreference { Balanced, MaintainFramerate, MaintainResolution, Disabled }

    public enum VideoQuality { Low, Medium, High, Off }

    public sealed class FfiRequest
    {
        public NewApmRequest? NewApm { get; set; }
        public ApmProcessStreamRequest? ApmProcessStream { get; set; }
        public ApmProcessReverseStreamRequest? ApmProcessReverseStream { get; set; }
        public SetRemoteTrackPublicationQualityRequest? SetRemoteTrackPublicationQuality { get; set; }
    }

    public sealed class FfiResponse
    {
        public NewApmResponse? NewApm { get; set; }
        public ApmStreamResponse? ApmProcessStream { get; set; }
        public ApmStreamResponse? ApmProcessReverseStream { get; set; }
    }

    public sealed class NewApmRequest
    {
        public bool EchoCancellerEnabled { get; set; }
        public bool NoiseSuppressionEnabled { get; set; }
        public bool GainControllerEnabled { get; set; }
        public bool HighPassFilterEnabled { get; set; }
    }

    public sealed class NewApmResponse { public OwnedApm? Apm { get; set; } }

    public sealed class OwnedApm { public FfiOwnedHandle Handle { get; set; } = new(); }

    public sealed class FfiOwnedHandle { public ulong Id { get; set; } }

    /// <summary>One 10 ms block of 16-bit PCM at DataPtr for the echo canceller.</summary>
    public abstract class ApmStreamRequest
    {
        public ulong ApmHandle { get; set; }
        public ulong DataPtr { get; set; }
        public uint Size { get; set; }
        public uint SampleRate { get; set; }
        public uint NumChannels { get; set; }
    }

    public sealed class ApmProcessStreamRequest : ApmStreamRequest { }

    public sealed class ApmProcessReverseStreamRequest : ApmStreamRequest { }

    public sealed class ApmStreamResponse { public string? Error { get; set; } }

    public sealed class SetRemoteTrackPublicationQualityRequest
    {
        public ulong TrackPublicationHandle { get; set; }
        public VideoQuality Quality { get; set; }
    }
}

namespace LiveKit.Rtc.Internal
{
    using LiveKit.Proto;

    public sealed class FfiHandle
    {
        public ulong HandleId { get; init; }
        public bool IsInvalid => HandleId == 0;

        /// <summary>Wraps a handle id the FFI answered with.</summary>
        public static FfiHandle FromId(ulong id) => new() { HandleId = id };
    }

    /// <summary>
    /// Without the native library no request is served: every response is empty, so callers take
    /// their "not available" path (for example the echo canceller falls back to the system one).
    /// </summary>
    public sealed class FfiClient
    {
        public static FfiClient Instance { get; } = new();

        public FfiResponse SendRequest(FfiRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            return new FfiResponse();
        }
    }
}

// Imported by some application files; no member of them is used.
namespace LivekitRtc { internal static class NamespaceAnchor { } }
namespace LkCore { internal static class NamespaceAnchor { } }
