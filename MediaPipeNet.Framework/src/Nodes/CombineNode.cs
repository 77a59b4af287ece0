/*
 * Feeds the values on the separately typed ports A and B into the combine function and sends its
 * result on the output port. A null result emits no packet, so combine can also act as a filter.
 */
namespace MediaPipeNet.Framework.Nodes;

/// <summary>
/// Synchronizes two inputs with identical timestamps and combines them into one output packet.
/// This makes fan-in timestamp semantics explicit instead of relying on implicit stream merging.
/// </summary>
public sealed class CombineNode<TA, TB, TOut>(Func<TA, TB, TOut> combine) : CalculatorNode
{
    public override void GetContract(CalculatorContract contract) =>
        contract.AddInput<TA>("A")
                .AddInput<TB>("B")
                .AddOutput<TOut>(PortOut);

    protected override void Process(CalculatorContext context)
    {
        if (!context.TryGetInput("A", out TA? a) || !context.TryGetInput("B", out TB? b))
        {
            return;
        }
        var output = combine(a!, b!);
        if (output is not null)
        {
            context.Send(PortOut, output);
        }
    }
}
