namespace MediaPipeNet.Framework;

/// <summary>Base for synchronous nodes: the default port names, and one Process step per input set.</summary>
public abstract class CalculatorNode : ICalculatorNode
{
    public const string PortIn = "IN";
    public const string PortOut = "OUT";

    public abstract void GetContract(CalculatorContract contract);

    public virtual ValueTask OpenAsync(CalculatorContext context, CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;

    public ValueTask ProcessAsync(CalculatorContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Process(context);
        return ValueTask.CompletedTask;
    }

    public virtual ValueTask CloseAsync(CalculatorContext context, CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;

    protected abstract void Process(CalculatorContext context);
}
