/*
 * Passes a packet only when its timestamp has reached _next, then moves _next one period past that
 * packet.
 */
namespace MediaPipeNet.Framework.Nodes;

/// <summary>
/// Lets one packet through per period, dropping the rest. The
/// backpressure-friendly way to feed a slow consumer from a fast
/// producer in real time (an object detector behind a 30 fps camera…).
/// </summary>
public sealed class PacketThinnerNode : CalculatorNode
{
    /// <summary>
    /// Timestamp.Min as the start value lets the first packet through.
    /// </summary>
    private Timestamp _next = Timestamp.Min;

    public PacketThinnerNode(TimeSpan period) => Period = period;

    public TimeSpan Period { get; }

    public override void GetContract(CalculatorContract contract) =>
        contract.AddInput<object>(PortIn).AddOutput<object>(PortOut);

    protected override void Process(CalculatorContext context)
    {
        if (context.InputTimestamp < _next)
        {
            return;
        }

        context.SendPacket(PortOut, context.GetInputPacket(PortIn));
        // Dividing the period's ticks by ticks per microsecond gives microseconds. For a 100 ms
        // period, 1,000,000 ticks becomes 100,000. After a packet at 0, packets at 33,333 and
        // 66,666 are dropped and one at 100,000 passes.
        _next = new Timestamp(context.InputTimestamp.Value + Period.Ticks / TimeSpan.TicksPerMicrosecond);
    }
}
