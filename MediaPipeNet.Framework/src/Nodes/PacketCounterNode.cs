/*
 * Holds two stateful steps. One counts packets and publishes the running total. The other re-sends
 * the latest value fed back from downstream each time a main packet arrives.
 */
namespace MediaPipeNet.Framework.Nodes;

/// <summary>
/// Counts the packets that pass through it, emitting the running total
/// on the <c>COUNT</c> output stream.
/// </summary>
public sealed class PacketCounterNode : CalculatorNode
{
    private long _count;

    /// <summary>The number of packets observed so far.</summary>
    public long Count => Interlocked.Read(ref _count);

    public override void GetContract(CalculatorContract contract) =>
        contract.AddInput<object>(PortIn).AddOutput<long>("COUNT");

    protected override void Process(CalculatorContext context)
    {
        // Interlocked lets the Count property be read on other threads while Process runs. The
        // first packet emits 1.
        var count = Interlocked.Increment(ref _count);
        context.Send("COUNT", count);
    }
}

/// <summary>
/// On each MAIN packet, emits the most recently received LOOP packet on
/// PREV_LOOP (nothing until a LOOP packet has arrived). LOOP is declared
/// as a back-edge input so it can be fed from a node further down the graph.
/// </summary>
public sealed class PreviousLoopbackNode<T> : CalculatorNode
{
    /// <summary>
    /// Records whether any LOOP packet has arrived, so a default T is never emitted before one
    /// exists.
    /// </summary>
    private bool _has;
    private T? _last;

    public override void GetContract(CalculatorContract contract) =>
        contract
            .AddInput<object>("MAIN")
            .AddInput<T>("LOOP", isBackEdge: true)
            .AddOutput<T>("PREV_LOOP");

    protected override void Process(CalculatorContext context)
    {
        // LOOP is stored before MAIN is checked, so when both arrive together the new LOOP value
        // is the one emitted.
        if (context.TryGetInput<T>("LOOP", out var loop))
        {
            _last = loop;
            _has = true;
        }

        if (context.HasInput("MAIN") && _has)
        {
            context.Send("PREV_LOOP", _last!);
        }
    }
}
