namespace NordeLix;

/// <summary>Local video stream state changed</summary>


/// <param name="State">New local video state</param>
/// <param name="Reason">State change reason code</param>
public sealed record LocalVideoStateChangedEvent(LocalVideoState State, int Reason) : NordeLixEvent;
