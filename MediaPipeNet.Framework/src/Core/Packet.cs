namespace MediaPipeNet.Framework;

/// <summary>A value on a stream at one timestamp, untyped.</summary>
public sealed record Packet(object? Value, Timestamp Timestamp)
{
    /// <summary>The same packet viewed as carrying a <typeparamref name="T"/>.</summary>
    public Packet<T> As<T>() => new((T)Value!, Timestamp);
}

/// <summary>A typed value on a stream at one timestamp.</summary>
public sealed record Packet<T>(T Value, Timestamp Timestamp);
