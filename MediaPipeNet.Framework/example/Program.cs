// Example: a 30 fps stream is thinned to one packet per 100 ms, the kept packets are counted,
// and a sink prints each running count with its timestamp.
using MediaPipeNet.Framework;
using MediaPipeNet.Framework.Nodes;

var thinner = new PacketThinnerNode(TimeSpan.FromMilliseconds(100));
var counter = new PacketCounterNode();
var sink = new SinkNode<long>(p => Console.WriteLine($"t={p.Timestamp.Value} us  kept so far: {p.Value}"));

for (var frame = 0; frame < 12; frame++)
{
    var ts = new Timestamp(0) + TimeSpan.FromTicks(frame * 333_333);
    var packet = new Packet($"frame {frame}", ts);
    foreach (var (_, thinned) in await Step(thinner, ts, CalculatorNode.PortIn, packet))
    {
        foreach (var (_, count) in await Step(counter, ts, CalculatorNode.PortIn, thinned))
        {
            await Step(sink, ts, CalculatorNode.PortIn, count);
        }
    }
}

Console.WriteLine($"counter saw {counter.Count} of 12 frames");

static async Task<List<(string Port, Packet Packet)>> Step(ICalculatorNode node, Timestamp ts, string port, Packet packet)
{
    var contract = new CalculatorContract();
    node.GetContract(contract);
    var sent = new List<(string, Packet)>();
    var context = new CalculatorContext(contract, ts, new Dictionary<string, Packet> { [port] = packet }, (p, pk) => sent.Add((p, pk)));
    await node.ProcessAsync(context, CancellationToken.None);
    return sent;
}
