/*
 * Checks that the loaded module gives a fresh node on each CreateNode call for all thirteen ids,
 * and one shared object for CommNodeService and ICommNodeService.
 */
using Plugin.FlowNodes.Comm.Services;
using SDM.Flow.Abstractions;

namespace Plugin.FlowNodes.Comm.Tests;

public class ModuleTests
{
    [Fact]
    public void LoadedModule_ResolvesEachNode_AndOneCommNodeService()
    {
        var host = TestHost.Create();
        string[] ids = ["TcpLink", "TcpSend", "TcpRead", "SerialLink", "SerialSend", "SerialRead", "ModbusTcpLink",
            "ModbusRtuLink", "ModbusRead", "ModbusWrite", "PlcConnect", "PlcRead", "PlcWrite"];
        foreach (var id in ids)
            Assert.NotSame(host.CreateNode(id), host.CreateNode(id));
        Assert.Same(host.Resolve<CommNodeService>(), host.Resolve<ICommNodeService>());
    }
}
