namespace NordeLix;

/// <summary>Error occurred during media operation</summary>


/// <param name="Error">NordeLix error code</param>
public sealed record NordeLixErrorEvent(NordeLixError Error) : NordeLixEvent;
