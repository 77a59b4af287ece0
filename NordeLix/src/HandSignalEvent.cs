namespace NordeLix;

/// <summary>Hand signal received from remote user</summary>


/// <param name="Uid">User ID of the signaling user</param>
/// <param name="Signal">Hand signal type</param>
public sealed record HandSignalEvent(uint Uid, HandSignal Signal) : NordeLixEvent;
