namespace MediaPipeNet.Framework;

/// <summary>A graph step: declares its ports, then is opened, fed packets and closed.</summary>
public interface ICalculatorNode
{
    void GetContract(CalculatorContract contract);

    ValueTask OpenAsync(CalculatorContext context, CancellationToken cancellationToken);

    ValueTask ProcessAsync(CalculatorContext context, CancellationToken cancellationToken);

    ValueTask CloseAsync(CalculatorContext context, CancellationToken cancellationToken);
}
