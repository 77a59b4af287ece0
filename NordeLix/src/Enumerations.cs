/*
 * Defines the shared enumerations for annotation tools, connection and media states with their
 * reasons, network quality, roles, hand signals, device kinds and why a participant left.
 */
namespace NordeLix;

/// <summary>
/// Pointer is the zero member, so an unset tool defaults to it.
/// </summary>
public enum AnnotationTool
{
    Pointer,
    Laser,
    Pen,
    Text,
    Rect,
    Ellipse,
    Line,
    Arrow,
    Eraser,
    Select
}

/// <summary>Reason codes for a connection-state change.</summary>
public enum ConnectionChangedReason
{
    JoinSuccess,
    JoinFailed,
    RejoinSuccess,
    LeaveChannel,
    NetworkLost,
    Interrupted,
    InvalidToken,
    TokenExpired,
    BannedByServer,
    SameUidLogin,
    TooManyBroadcasters,
    RenewToken,
    Unknown
}

/// <summary>
/// Disconnected is the zero member and so the default of an uninitialized state.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Failed
}

public enum HandSignal
{
    Raise,
    Lower,
    Dismiss
}

public enum LocalAudioState
{
    Stopped,
    Recording,
    Encoding,
    Failed,
    Unknown
}

public enum LocalVideoState
{
    Stopped,
    Capturing,
    Encoding,
    Failed,
    Unknown
}

public enum NetworkQuality
{
    /// <summary>
    /// Unknown is the zero member, so an unset field reads as Unknown; the other members run from
    /// best to worst, ending at Down.
    /// </summary>
    Unknown,
    Excellent,
    Good,
    Poor,
    Bad,
    VeryBad,
    Down
}

public enum RemoteVideoState
{
    Stopped,
    Starting,
    Decoding,
    Frozen,
    Failed
}

public enum RemoteVideoStateReason
{
    LocalMuted,
    LocalUnmuted,
    RemoteMuted,
    RemoteUnmuted,
    NetworkCongestion,
    NetworkRecovery,
    RemoteOffline,
    AudioFallback,
    AudioFallbackRecovery,
    CodecNotSupport,
    SdkInBackground,
    InternalError,
    Unknown
}

public enum Role
{
    Host,
    Participant
}

public enum ScreenShareRole
{
    Sender,
    Receiver
}

public enum DeviceType
{
    Camera,
    Microphone,
    Speaker
}

public enum UserLeftReason
{
    Quit,
    Dropped,
    /// <summary>
    /// The peer moved from the publisher set into the audience set.
    /// </summary>
    BecameAudience
}
