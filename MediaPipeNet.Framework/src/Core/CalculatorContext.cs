namespace MediaPipeNet.Framework;

/// <summary>
/// One processing step of a node: the packets that arrived at one timestamp, and the way out for
/// the packets the node sends on its declared outputs.
/// </summary>
public sealed class CalculatorContext(
    CalculatorContract contract,
    Timestamp inputTimestamp,
    IReadOnlyDictionary<string, Packet> inputs,
    Action<string, Packet> emit)
{
    public Timestamp InputTimestamp { get; } = inputTimestamp;

    public bool HasInput(string port) => inputs.ContainsKey(port);

    public Packet GetInputPacket(string port) =>
        inputs.TryGetValue(port, out var packet)
            ? packet
            : throw new InvalidOperationException($"No packet on input '{port}' at {InputTimestamp.Value}.");

    public T GetInput<T>(string port) => (T)GetInputPacket(port).Value!;

    public bool TryGetInput<T>(string port, out T? value)
    {
        if (inputs.TryGetValue(port, out var packet) && packet.Value is T typed)
        {
            value = typed;
            return true;
        }

        value = default;
        return false;
    }

    public void Send<T>(string port, T value) => SendPacket(port, new Packet(value, InputTimestamp));

    public void SendPacket(string port, Packet packet)
    {
        if (!contract.Outputs.ContainsKey(port))
        {
            throw new InvalidOperationException($"Output '{port}' is not declared in the contract.");
        }

        emit(port, packet);
    }
}
