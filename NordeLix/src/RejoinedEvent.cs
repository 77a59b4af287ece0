namespace NordeLix;

/// <summary>Successfully rejoined room after connection loss</summary>


/// <param name="RoomId">Room identifier</param>
/// <param name="Uid">User ID</param>
/// <param name="Elapsed">Time since disconnection</param>
public sealed record RejoinedEvent(string RoomId, uint Uid, int Elapsed) : NordeLixEvent;
