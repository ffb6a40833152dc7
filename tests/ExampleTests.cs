/*
 * Runs the example program on the flow.json beside the test binaries with the console captured,
 * and checks that it exits with 0 and prints both read results.
 */
namespace Plugin.FlowNodes.Comm.Tests;

public class ExampleTests
{
    [Fact]
    public async Task ShippedFlow_RunsThroughTheProgram_AndPrintsWhatItReads()
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, await CommFlowExample.Program.Main([Path.Combine(AppContext.BaseDirectory, "flow.json")]));
        }
        finally
        {
            // Restored in finally, so the console comes back even when Main throws.
            Console.SetOut(console);
        }
        Assert.Contains("ModbusRead: ok [120, 36.5, True, OK, 0A0B]", output.ToString());
        Assert.Contains("PlcRead: ok [True, 120, 36.5, 批次A]", output.ToString());
    }
}
