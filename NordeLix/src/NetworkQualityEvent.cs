namespace NordeLix;

/// <summary>Network quality change for a user</summary>


/// <param name="Uid">User ID</param>
/// <param name="Tx">Upload quality</param>
/// <param name="Rx">Download quality</param>
public sealed record NetworkQualityEvent(uint Uid, NetworkQuality Tx, NetworkQuality Rx) : NordeLixEvent;
