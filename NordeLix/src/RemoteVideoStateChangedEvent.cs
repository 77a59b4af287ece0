namespace NordeLix;

/// <summary>Remote user video stream state changed</summary>


/// <param name="Uid">User ID of the remote user</param>
/// <param name="State">New video state</param>
/// <param name="Reason">State transition reason</param>
public sealed record RemoteVideoStateChangedEvent(uint Uid, RemoteVideoState State, RemoteVideoStateReason Reason) : NordeLixEvent;
