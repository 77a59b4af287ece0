namespace MediaPipeNet.Framework;

/// <summary>The ports a node declares: their names, types and whether an input closes a cycle.</summary>
public sealed class CalculatorContract
{
    private readonly Dictionary<string, (Type Type, bool IsBackEdge)> _inputs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Type> _outputs = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, (Type Type, bool IsBackEdge)> Inputs => _inputs;

    public IReadOnlyDictionary<string, Type> Outputs => _outputs;

    public CalculatorContract AddInput<T>(string name, bool isBackEdge = false)
    {
        _inputs.Add(name, (typeof(T), isBackEdge));
        return this;
    }

    public CalculatorContract AddOutput<T>(string name)
    {
        _outputs.Add(name, typeof(T));
        return this;
    }
}
