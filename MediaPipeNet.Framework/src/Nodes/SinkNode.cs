/*
 * Hands the input packet, viewed as a Packet<T>, to the callback. The node declares no output.
 */
namespace MediaPipeNet.Framework.Nodes;

public sealed class SinkNode<T>(Action<Packet<T>> callback) : CalculatorNode
{
    public override void GetContract(CalculatorContract contract) =>
        contract.AddInput<T>(PortIn);

    protected override void Process(CalculatorContext context) =>
        callback(context.GetInputPacket(PortIn).As<T>());
}
