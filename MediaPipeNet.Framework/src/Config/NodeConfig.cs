using System.Diagnostics.CodeAnalysis;

namespace MediaPipeNet.Framework.Config;

/// <summary>A single calculator instantiation in a graph.</summary>
[SuppressMessage("Design", "CA1819:Properties should not return arrays",
    Justification = "Config data is configured as a unit; array snapshots are fine here.")]
[SuppressMessage("Design", "CA1720:Identifier contains type name",
    Justification = "Mirrors MediaPipe's NodeConfig vocabulary.")]
public sealed record NodeConfig
{
    /// <summary>The registered calculator type name (e.g. "FaceMeshCalculator").</summary>
    public required string Calculator { get; init; }

    /// <summary>Optional unique name.</summary>
    public string? Name { get; init; }

    /// <summary>Input port bindings, e.g. <c>["IMAGE:input_video"]</c> or just <c>["video"]</c>.</summary>
    public List<string> InputStreams { get; init; } = [];

    /// <summary>Output port bindings, e.g. <c>["MULTI_FACE_LANDMARKS:multi_face_landmarks"]</c>.</summary>
    public List<string> OutputStreams { get; init; } = [];

    /// <summary>Side-packet bindings, e.g. <c>["model:model_path"]</c>.</summary>
    public List<string> InputSidePackets { get; init; } = [];

    /// <summary>Plain string options.</summary>
    public Dictionary<string, string> Options { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Names of inputs whose streams are allowed to form a back edge (cycle) in the graph.</summary>
    public HashSet<string> BackEdgeTags { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Which executor runs this node (null = default).</summary>
    public string? Executor { get; init; }
}
