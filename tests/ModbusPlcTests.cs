/*
 * Drives the Modbus and PLC nodes through a test host with a Modbus TCP channel "mb", a Modbus RTU
 * channel "rtu" and a PLC channel "plc". Each test opens its channel through OpenHost, then runs
 * write and read nodes on it. It checks the node output, the global or flow variable each read
 * item targets, and the failure messages. PLC memory comes from the stub PlcService, where an
 * address never written reads as the zero of the item's DataType.
 */
using Plugin.FlowNodes.Comm.Nodes;
using SDM.Flow.Abstractions;
using SDM.Variable.Models;
using static Plugin.FlowNodes.Comm.Tests.TestHost;

namespace Plugin.FlowNodes.Comm.Tests;

public class ModbusPlcTests
{

    /// <summary>
    /// Builds the host, defines the variables used as sources and targets, and runs the link node
    /// with that id so the channel is open before each test goes on. ChannelKey is set by
    /// reflection because the callback is typed to FlowNodeBase, so one helper serves both Modbus
    /// link nodes and PlcConnect.
    /// </summary>
    private static async Task<SDM.Host.FlowHost> OpenHost(string id, string key)
    {
        var host = Create(("mb", "modbus-tcp://localhost:502"), ("rtu", "modbus-rtu:///dev/ttyS0?baud=9600"), ("plc", "plc://localhost:102"));
        host.Variables.Define("Line/Speed", "速度", 120);
        host.Variables.Define("Line/Count", "计数", 0);
        host.Variables.Define("System/Version", "版本", "1.0", VarAccess.ReadOnly);
        // A flow variable held as text. Written as Real, it reads back as 36.5f, so a text source
        // is parsed into the item's DataType.
        host.Context.SetVariable("temperature", "36.5");
        Assert.True((await host.Run<FlowNodeBase>(id, n => n.GetType().GetProperty("ChannelKey")!.SetValue(n, key))).IsSuccess);
        return host;
    }

    [Fact]
    public async Task ModbusTcpLink_OpensAndCloses_AndRefusesAnotherProtocol()
    {
        var host = await OpenHost("ModbusTcpLink", "mb");
        Assert.True(host.IsConnected("mb"));
        Assert.True((await host.Run<ModbusTcpLinkNode>("ModbusTcpLink", n => { n.ChannelKey = "mb"; n.Mode = "Close"; })).IsSuccess);
        Assert.False(host.IsConnected("mb"));
        // An RTU channel given to the TCP link node fails with a protocol message and stays
        // closed, so the protocol is checked before any connect.
        var refused = await host.Run<ModbusTcpLinkNode>("ModbusTcpLink", n => n.ChannelKey = "rtu");
        Assert.Equal("通道类型错误: rtu 不是 Modbus TCP 通道", refused.Message);
        Assert.False(host.IsConnected("rtu"));
    }

    [Fact]
    public async Task ModbusRtuLink_ReconnectsAnOpenChannel()
    {
        var host = await OpenHost("ModbusRtuLink", "rtu");
        var result = await host.Run<ModbusRtuLinkNode>("ModbusRtuLink", n => { n.ChannelKey = "rtu"; n.ReconnectIfConnected = true; });
        Assert.True(result.IsSuccess, result.Message);
        Assert.True(host.IsConnected("rtu"));
    }

    [Fact]
    public async Task ModbusWriteThenRead_TypedAndByteItems_IntoGlobalAndFlowVariables()
    {
        var host = await OpenHost("ModbusTcpLink", "mb");
        // Standard Modbus function codes: 6 writes one register, 16 several and 5 one coil. The
        // three-character string needs two registers, as the read's Length = 2 shows.
        var written = await host.Run<ModbusWriteNode>("ModbusWrite", n =>
        {
            n.ChannelKey = "mb";
            n.WriteItems =
            [
                new() { Address = "100", FunctionCode = 6, DataType = "Int", Source = Global("Line/Speed") },
                new() { Address = "102", FunctionCode = 16, DataType = "Real", Source = Flow("temperature") },
                new() { Address = "1", FunctionCode = 5, DataType = "Bool", Source = Literal(true) },
                new() { Address = "110", FunctionCode = 16, DataType = "String", Source = Literal("OK!") },
                new() { Address = "120", FunctionCode = 16, IsHex = true, Source = Literal("0A0B") },
            ];
        });
        Assert.True(written.IsSuccess, written.Message);
        // Code 3 reads holding registers and 1 reads coils. Length counts 16-bit registers: 2 give
        // the four bytes holding "OK!", and 1 gives the two bytes shown as "0A0B".
        var read = await host.Run<ModbusReadNode>("ModbusRead", n =>
        {
            n.ChannelKey = "mb";
            n.ReadItems =
            [
                new() { Address = "100", FunctionCode = 3, DataType = "Int", Target = Global("Line/Count") },
                new() { Address = "102", FunctionCode = 3, DataType = "Real", Target = Flow("t") },
                new() { Address = "1", FunctionCode = 1, DataType = "Bool", Target = Flow("b") },
                new() { Address = "110", FunctionCode = 3, DataType = "String", Length = 2, Target = Flow("s") },
                new() { Address = "120", FunctionCode = 3, IsHex = true, Length = 1, Target = Flow("h") },
            ];
        });
        // The output is a list in item order. Int comes back as a 16-bit short, not an int as the
        // PLC read gives.
        Assert.Equal([(short)120, 36.5f, true, "OK!", "0A0B"], (List<object>)read.Output!);
        // The global was defined as int 0 and now holds the short, so the stored value keeps the
        // read's type.
        Assert.Equal((short)120, host.Variables.Get("Line/Count")!.Value.Value);
        Assert.Equal("OK!", host.Context.GetVariable("s"));
        // Code 4 reads input registers, yet this read expects the value written to address 102.
        // With one item the output is the bare value, not a list.
        var one = await host.Run<ModbusReadNode>("ModbusRead", n => { n.ChannelKey = "mb"; n.ReadItems = [new() { Address = "102", FunctionCode = 4, DataType = "Real", Target = Flow("t") }]; });
        Assert.Equal(36.5f, one.Output);
    }

    [Fact]
    public async Task ModbusNodes_SkipBlankAddresses_AndFailWithNoItemOrNoService()
    {
        var host = await OpenHost("ModbusTcpLink", "mb");
        // An item with a blank or whitespace address is skipped, and the remaining valid item
        // still writes.
        var written = await host.Run<ModbusWriteNode>("ModbusWrite", n => { n.ChannelKey = "mb"; n.WriteItems = [new() { Address = " ", Source = Literal("x") }, new() { Address = "5", FunctionCode = 6, DataType = "Int", Source = Literal(7) }]; });
        Assert.True(written.IsSuccess, written.Message);
        var read = await host.Run<ModbusReadNode>("ModbusRead", n => { n.ChannelKey = "mb"; n.ReadItems = [new() { Address = "" }, new() { Address = "5", FunctionCode = 3, DataType = "Int", Target = Flow("v") }]; });
        Assert.Equal((short)7, read.Output);

        // When every item is blank, or none is given, the node fails instead of doing nothing.
        Assert.Equal("Modbus 写入项不能为空", (await host.Run<ModbusWriteNode>("ModbusWrite", n => { n.ChannelKey = "mb"; n.WriteItems = [new() { Address = "" }]; })).Message);
        Assert.Equal("Modbus 读取项不能为空", (await host.Run<ModbusReadNode>("ModbusRead", n => n.ChannelKey = "mb")).Message);
        var item = new CommReadBindingItem { Address = "5", Target = Flow("v") };
        // Nodes built with new, not created by the host from an id, have no comm service and fail
        // with a not-sent message.
        Assert.Equal("Modbus读取未执行：通讯服务未启动，报文未发出。", (await host.RunAsync(new ModbusReadNode { ChannelKey = "mb", ReadItems = [item] })).Message);
        Assert.Equal("ModbusTCP未动作：通讯服务未启动，报文未发出。", (await host.RunAsync(new ModbusTcpLinkNode { ChannelKey = "mb" })).Message);
    }

    [Fact]
    public async Task PlcConnect_OpensCloses_AndReconnectsAnOpenChannel()
    {
        var host = await OpenHost("PlcConnect", "plc");
        var plc = host.Resolve<IPlcNodeService>();
        Assert.True(plc.IsConnected("plc"));
        Assert.True((await host.Run<PlcConnectNode>("PlcConnect", n => { n.ChannelKey = "plc"; n.ReconnectIfConnected = true; })).IsSuccess);
        Assert.True(plc.IsConnected("plc"));
        Assert.True((await host.Run<PlcConnectNode>("PlcConnect", n => { n.ChannelKey = "plc"; n.Mode = "Close"; })).IsSuccess);
        Assert.False(plc.IsConnected("plc"));
    }

    [Fact]
    public async Task PlcWriteThenRead_FromLiteralFlowAndGlobal_IntoGlobalAndFlowVariables()
    {
        var host = await OpenHost("PlcConnect", "plc");
        // Sources: text "true" for Bool, the global Line/Speed (int 120), the flow text "36.5" and
        // a string. Each reads back in its declared type.
        var written = await host.Run<PlcWriteNode>("PlcWrite", n =>
        {
            n.ChannelKey = "plc";
            n.WriteItems =
            [
                new() { Address = "M0.0", DataType = "Bool", Source = Literal("true") },
                new() { Address = "DB1.2", DataType = "Int", Source = Global("Line/Speed") },
                new() { Address = "DB1.4", DataType = "Real", Source = Flow("temperature") },
                new() { Address = "DB1.8", DataType = "String", Source = Literal("批次A") },
            ];
        });
        Assert.True(written.IsSuccess, written.Message);
        var read = await host.Run<PlcReadNode>("PlcRead", n =>
        {
            n.ChannelKey = "plc";
            n.ReadItems =
            [
                new() { Address = "M0.0", DataType = "Bool", Target = Flow("b") },
                new() { Address = "DB1.2", DataType = "Int", Target = Global("Line/Count") },
                new() { Address = "DB1.4", DataType = "Real", Target = Flow("t") },
                new() { Address = "DB1.8", DataType = "String", Target = Flow("s") },
            ];
        });
        // Unlike the Modbus read, Int comes back as int 120.
        Assert.Equal([true, 120, 36.5f, "批次A"], (List<object>)read.Output!);
        Assert.Equal(120, host.Variables.Get("Line/Count")!.Value.Value);
        Assert.Equal("批次A", host.Context.GetVariable("s"));
        // DB9.0 was never written, so the stub gives the zero of Real, 0f.
        var one = await host.Run<PlcReadNode>("PlcRead", n => { n.ChannelKey = "plc"; n.ReadItems = [new() { Address = "DB9.0", DataType = "Real", Target = Flow("z") }]; });
        Assert.Equal(0f, one.Output);
    }

    [Fact]
    public async Task PlcNodes_FailWithNoServiceEmptyKeyOrBlankAddresses_AndWriteUnparsedTextAsZero()
    {
        var host = await OpenHost("PlcConnect", "plc");
        Assert.Equal("PLC 未动作：PLC 通讯未启动，命令未下发。", (await host.RunAsync(new PlcConnectNode())).Message);
        // Both the channel key and the items are missing, and the channel check reports first.
        Assert.Equal("PLC 通道不能为空", (await host.Run<PlcWriteNode>("PlcWrite", n => { })).Message);
        // A whitespace address counts as no item at all.
        Assert.Equal("PLC 读取项不能为空", (await host.Run<PlcReadNode>("PlcRead", n => { n.ChannelKey = "plc"; n.ReadItems = [new() { Address = " " }]; })).Message);

        // "abc" does not parse as Real, yet the write succeeds.
        Assert.True((await host.Run<PlcWriteNode>("PlcWrite", n => { n.ChannelKey = "plc"; n.WriteItems = [new() { Address = "D1", DataType = "Real", Source = Literal("abc") }]; })).IsSuccess);
        var read = await host.Run<PlcReadNode>("PlcRead", n => { n.ChannelKey = "plc"; n.ReadItems = [new() { Address = "D1", DataType = "Real", Target = Global("System/Version") }]; });
        Assert.Equal("PLC读取目标为只读系统变量，禁止写入: System/Version (地址: D1)", read.Message);
        // This item has no DataType. The stub returns a written address's stored value whatever
        // the type, so 0f is what the write of "abc" stored.
        Assert.Equal(0f, (await host.Run<PlcReadNode>("PlcRead", n => { n.ChannelKey = "plc"; n.ReadItems = [new() { Address = "D1", Target = Flow("z") }]; })).Output);
    }
}
