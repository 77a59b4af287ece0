using MediaPipeNet.Framework;
using MediaPipeNet.Framework.Nodes;
using Xunit;

namespace BrivoDor.Tests.MediaPipe;

public class NodeTests
{
    private static async Task<List<(string Port, Packet Packet)>> Run(ICalculatorNode node, long us, params (string Port, object? Value)[] inputs)
    {
        var contract = new CalculatorContract();
        node.GetContract(contract);
        var ts = new Timestamp(us);
        var sent = new List<(string, Packet)>();
        var context = new CalculatorContext(contract, ts, inputs.ToDictionary(i => i.Port, i => new Packet(i.Value, ts)), (p, pk) => sent.Add((p, pk)));
        await node.ProcessAsync(context, CancellationToken.None);
        return sent;
    }

    [Fact]
    public async Task Counter_emits_running_total()
    {
        var node = new PacketCounterNode();
        await Run(node, 0, ("IN", "a"));
        var sent = await Run(node, 1, ("IN", "b"));
        Assert.Equal(("COUNT", 2L), (sent.Single().Port, sent.Single().Packet.Value));
        Assert.Equal(2, node.Count);
    }

    [Fact]
    public async Task Thinner_passes_one_packet_per_period()
    {
        var node = new PacketThinnerNode(TimeSpan.FromMilliseconds(100));
        var kept = new List<long>();
        foreach (var us in new long[] { 0, 33_333, 66_666, 100_000, 133_333, 200_000 })
        {
            kept.AddRange((await Run(node, us, ("IN", us))).Select(s => s.Packet.Timestamp.Value));
        }
        Assert.Equal(new long[] { 0, 100_000, 200_000 }, kept);
    }

    [Fact]
    public async Task Combine_joins_both_inputs_and_drops_null()
    {
        var node = new CombineNode<int, string, string?>((a, b) => a > 0 ? $"{b}{a}" : null);
        var sent = await Run(node, 5, ("A", 3), ("B", "x"));
        Assert.Equal("x3", sent.Single().Packet.Value);
        Assert.Equal(5, sent.Single().Packet.Timestamp.Value);
        Assert.Empty(await Run(node, 6, ("A", 0), ("B", "x")));
        Assert.Empty(await Run(node, 7, ("A", 3)));
    }

    [Fact]
    public async Task Sink_hands_typed_packet_to_callback()
    {
        Packet<int>? seen = null;
        var sent = await Run(new SinkNode<int>(p => seen = p), 7, ("IN", 42));
        Assert.Empty(sent);
        Assert.Equal(42, seen!.Value);
        Assert.Equal(7, seen.Timestamp.Value);
    }

    [Fact]
    public async Task Async_lambda_transforms_and_drops_null()
    {
        var node = new AsyncLambdaNode<int, string?>(async (v, ct) => { await Task.Yield(); return v % 2 == 0 ? $"even {v}" : null; });
        Assert.Equal("even 4", (await Run(node, 0, ("IN", 4))).Single().Packet.Value);
        Assert.Empty(await Run(node, 1, ("IN", 3)));
    }

    [Fact]
    public async Task Loopback_emits_latest_loop_only_after_one_arrived()
    {
        var node = new PreviousLoopbackNode<int>();
        Assert.Empty(await Run(node, 0, ("MAIN", "m")));
        Assert.Equal(9, (await Run(node, 1, ("MAIN", "m"), ("LOOP", 9))).Single().Packet.Value);
        Assert.Equal(9, (await Run(node, 2, ("MAIN", "m"))).Single().Packet.Value);
    }

    [Fact]
    public async Task Context_rejects_missing_input_and_undeclared_output()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Run(new SinkNode<int>(_ => { }), 0));
        var contract = new CalculatorContract().AddInput<int>("IN");
        var context = new CalculatorContext(contract, new Timestamp(0), new Dictionary<string, Packet>(), (_, _) => { });
        Assert.Throws<InvalidOperationException>(() => context.Send("OUT", 1));
    }
}
