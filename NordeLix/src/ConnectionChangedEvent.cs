namespace NordeLix;

/// <summary>Connection state changed with reason</summary>


/// <param name="State">New connection state</param>
/// <param name="Reason">State transition reason</param>
public sealed record ConnectionChangedEvent(ConnectionState State, ConnectionChangedReason Reason) : NordeLixEvent;
