namespace MediaPipeNet.Framework;

/// <summary>A packet's position on a stream, in microseconds.</summary>
public readonly record struct Timestamp(long Value) : IComparable<Timestamp>
{
    /// <summary>Earlier than every real timestamp.</summary>
    public static Timestamp Min { get; } = new(long.MinValue);

    public int CompareTo(Timestamp other) => Value.CompareTo(other.Value);

    public static bool operator <(Timestamp left, Timestamp right) => left.Value < right.Value;

    public static bool operator >(Timestamp left, Timestamp right) => left.Value > right.Value;

    public static bool operator <=(Timestamp left, Timestamp right) => left.Value <= right.Value;

    public static bool operator >=(Timestamp left, Timestamp right) => left.Value >= right.Value;

    public static Timestamp operator +(Timestamp timestamp, TimeSpan offset) =>
        new(timestamp.Value + offset.Ticks / TimeSpan.TicksPerMicrosecond);
}
