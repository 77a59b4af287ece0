namespace NordeLix;

/// <summary>Local audio stream state changed</summary>


/// <param name="State">New local audio state</param>
/// <param name="Reason">State change reason code</param>
public sealed record LocalAudioStateChangedEvent(LocalAudioState State, int Reason) : NordeLixEvent;
