namespace NordeLix;

/// <summary>Chat message received from remote user</summary>


/// <param name="Message">Received message</param>
public sealed record ChatMessageEvent(Message Message) : NordeLixEvent;
