/*
 * Wraps a caller-supplied asynchronous function as a graph step with one input and one output
 * port. It keeps no state, and its open and close steps do nothing.
 */
namespace MediaPipeNet.Framework.Nodes;

/// <summary>Lambda variant for transforms that genuinely need to await I/O.</summary>
public sealed class AsyncLambdaNode<TIn, TOut>(
    Func<TIn, CancellationToken, ValueTask<TOut>> transform) : ICalculatorNode
{
    public void GetContract(CalculatorContract contract) =>
        contract.AddInput<TIn>(CalculatorNode.PortIn).AddOutput<TOut>(CalculatorNode.PortOut);

    public ValueTask OpenAsync(CalculatorContext context, CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;

    public async ValueTask ProcessAsync(CalculatorContext context, CancellationToken cancellationToken)
    {
        // ConfigureAwait(false) stops the continuation from resuming on a captured context. The
        // token given to ProcessAsync is passed on to the transform.
        var output = await transform(context.GetInput<TIn>(CalculatorNode.PortIn), cancellationToken).ConfigureAwait(false);
        // A null result sends nothing, so the transform can drop a packet by returning null.
        if (output is not null)
        {
            context.Send(CalculatorNode.PortOut, output);
        }
    }

    public ValueTask CloseAsync(CalculatorContext context, CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;
}
