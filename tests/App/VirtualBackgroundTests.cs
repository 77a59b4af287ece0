using BrivoDor;
using Xunit;

namespace BrivoDor.Tests.App;

// The -virtualBgSelfCheck mode on the segmenter stand-in and the placeholder preset images copied
// beside the tests: every preset changes the generated frame once the mask is ready and off leaves
// it unchanged; the one failing check is the segmentation model file, which is not shipped. The
// check allows about a second for a background image to load, so it runs apart from other tests.
[CollectionDefinition(nameof(VirtualBackgroundTests), DisableParallelization = true)]
[Collection(nameof(VirtualBackgroundTests))]
public class VirtualBackgroundTests
{
    [Fact]
    public void SelfCheckPassesEveryPresetAndReportsOnlyTheMissingModel()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        int exit;
        try { exit = VirtualBgSelfCheck.Run(); }
        finally { Console.SetOut(console); }
        var failed = output.ToString().Split('\n').Where(l => l.StartsWith("FAIL ")).ToList();
        Assert.Equal(1, exit);
        Assert.Single(failed);
        Assert.Contains("selfie_segmenter.onnx", failed[0]);
        Assert.Equal(8, output.ToString().Split('\n').Count(l => l.StartsWith("PASS ")));
    }
}
