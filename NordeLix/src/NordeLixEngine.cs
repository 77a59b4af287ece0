// NordeLix(C#/WPF) — 自研课堂引擎(LiveKit 推拉流)。对齐 macOS INordeLixEngine 协议 +
// NordeLixEngine.swift 的语义,LiveKit 层改走 .NET livekit SDK。两边行为意图必须一致。
using System.Threading.Channels;

namespace NordeLix;

/// <summary>
/// Raised on join with the room id, uid and role that DidJoin also reports.
/// </summary>
public sealed record ConnectedEvent(string RoomId, uint Uid, Role Role) : NordeLixEvent;

public sealed record EngineErrorEvent(NordeLixError Error) : NordeLixEvent;

/// <summary>
/// Keeps one availability flag where the delegate callback takes a state and a reason.
/// </summary>
public sealed record RemoteVideoStateEvent(uint Uid, bool Available) : NordeLixEvent;

/// <summary>
/// Only an errored flag is kept; the delegate's int reason is not carried here.
/// </summary>
public sealed record LocalAudioStateEvent(bool Errored) : NordeLixEvent;

public sealed record LocalVideoStateEvent(bool Errored) : NordeLixEvent;

public sealed record ChatEvent(Message Message) : NordeLixEvent;

public sealed record ClassEndedEvent(uint Uid) : NordeLixEvent;

public sealed record HostAwayEvent(uint Uid) : NordeLixEvent;
