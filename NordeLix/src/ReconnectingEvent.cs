namespace NordeLix;

/// <summary>Connection lost, attempting to reconnect</summary>


/// <param name="RoomId">Room identifier</param>
/// <param name="Uid">User ID</param>
/// <param name="Elapsed">Time since disconnection</param>
public sealed record ReconnectingEvent(string RoomId, uint Uid, int Elapsed) : NordeLixEvent;
