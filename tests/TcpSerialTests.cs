/*
 * Runs the TCP and serial nodes and ICommNodeService over live connections. TcpPeer gives a host
 * whose "tcp" channel starts connected, plus the far end the test sends to and receives from.
 * PtyPair gives a pseudo-terminal pair for a serial channel. Send items wrap each value in start
 * and end delimiters, as text in a chosen encoding or as hex. Read items cut a reply out by
 * delimiters or length into a flow or global variable.
 */
using System.Text;
using Plugin.FlowNodes.Comm.Nodes;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Variable.Models;
using static Plugin.FlowNodes.Comm.Tests.TestHost;

namespace Plugin.FlowNodes.Comm.Tests;

public class TcpSerialTests
{
    /// <summary>
    /// GBK is not built into .NET Core. Registering the code-page provider lets
    /// Encoding.GetEncoding("GBK") find it.
    /// </summary>
    static TcpSerialTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// The parameter order is target, end, start, so Item(x, "!", "#") reads from "#" to "!". By
    /// default a reply ends at "!" with no start delimiter.
    /// </summary>
    private static CommReadBindingItem Item(ResourceValue target, string end = "!", string start = "") => new() { Target = target, StartDelimiter = start, EndDelimiter = end };

    private static Task<SDM.Flow.Models.FlowNodeResult> Read(TcpPeer peer, params CommReadBindingItem[] items)
        => peer.Host.Run<TcpReadNode>("TcpRead", n => { n.ChannelKey = "tcp"; n.ReadItems = [.. items]; n.TimeoutMs = 2000; });

    [Fact]
    public async Task TcpLink_OpensAndCloses()
    {
        using var peer = await TcpPeer.OpenAsync();
        Assert.True(peer.Host.IsConnected("tcp"));
        var result = await peer.Host.Run<TcpLinkNode>("TcpLink", n => { n.ChannelKey = "tcp"; n.Mode = "Close"; });
        Assert.True(result.IsSuccess);
        Assert.False(peer.Host.IsConnected("tcp"));
    }

    [Fact]
    public async Task CommNodeService_ConnectWriteReadDisconnect_AsOtherPluginsCallIt()
    {
        using var peer = await TcpPeer.OpenAsync();
        var service = peer.Host.Resolve<ICommNodeService>();
        await service.DisconnectAsync("tcp");
        // After DisconnectAsync, a write throws with the channel key in the message.
        Assert.Equal("通道未连接: tcp", Assert.Throws<InvalidOperationException>(() => service.Write("tcp", new CommWriteItemDef(), [1])).Message);
        await service.ConnectAsync("tcp");
        // The reconnect opens a new connection, which the peer accepts before the write.
        await peer.AcceptAsync();
        service.Write("tcp", new CommWriteItemDef(), "ping"u8.ToArray());
        Assert.Equal("ping"u8.ToArray(), peer.Receive(4));
        peer.Send("pong");
        // Default item definitions send and read raw bytes with no framing.
        Assert.Equal("pong"u8.ToArray(), service.Read("tcp", new CommReadItemDef()));
        // An unknown channel key throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ConnectAsync("nope"));
    }

    [Fact]
    public async Task TcpSend_FramesLiteralFlowAndGlobalValues_AndHex()
    {
        using var peer = await TcpPeer.OpenAsync();
        peer.Host.Context.SetVariable("code", "F1");
        peer.Host.Variables.Define("Line/Id", "编号", 42);
        var result = await peer.Host.Run<TcpSendNode>("TcpSend", n =>
        {
            n.ChannelKey = "tcp";
            n.StartDelimiter = "<";
            n.EndDelimiter = ">";
            n.SendItems =
            [
                new() { Source = Literal("A") },
                new() { Source = Flow("code"), StartDelimiter = "[", EndDelimiter = "]" },
                new() { Source = Global("Line/Id") },
                new() { Source = Literal("0A FF"), IsHex = true, StartDelimiter = "02", EndDelimiter = "03" },
            ];
        });
        Assert.True(result.IsSuccess, result.Message);
        // Node delimiters "<" ">" wrap items that have none, and item delimiters "[" "]" replace
        // them. The global int 42 goes as text. The hex item's delimiters are bytes 02 and 03, and
        // spaces in "0A FF" are ignored: 3 + 4 + 4 + 4 = 15 bytes.
        Assert.Equal([.. "<A>[F1]<42>"u8, 0x02, 0x0A, 0xFF, 0x03], peer.Receive(15));
    }

    [Fact]
    public async Task TcpRead_DelimitedReplies_IntoGlobalAndFlowVariables()
    {
        using var peer = await TcpPeer.OpenAsync();
        peer.Host.Variables.Define("Line/Code", "条码", "");
        peer.Send("noise#abc!tail");
        // The start delimiter drops "noise" and the read stops at "!", so "abc" goes into the
        // global.
        Assert.Equal("abc", (await Read(peer, Item(Global("Line/Code"), start: "#"))).Output);
        peer.Send("xyz!");
        // This expects "xyz", not "tailxyz", so the "tail" after the first end delimiter does not
        // carry into this read.
        Assert.Equal("xyz", (await Read(peer, Item(Flow("reply")))).Output);
        Assert.Equal("abc", peer.Host.Variables.Get("Line/Code")!.Value.Value);
        Assert.Equal("xyz", peer.Host.Context.GetVariable("reply"));
    }

    [Fact]
    public async Task TcpRead_WithNoReply_TimesOutAndFails()
    {
        using var peer = await TcpPeer.OpenAsync();
        // With no reply within 200 ms, the read fails with the timeout message.
        var result = await peer.Host.Run<TcpReadNode>("TcpRead", n => { n.ChannelKey = "tcp"; n.ReadItems = [Item(Flow("r"))]; n.TimeoutMs = 200; });
        Assert.False(result.IsSuccess);
        Assert.Equal("TCP接收超时", result.Message);
    }

    [Fact]
    public async Task Serial_LinkSendAndRead_OverPtyPair()
    {
        using var pty = new PtyPair();
        var host = Create(("com", "serial://" + pty.Port + "?baud=9600"));
        Assert.True((await host.Run<SerialLinkNode>("SerialLink", n => n.ChannelKey = "com")).IsSuccess);
        Assert.True(host.IsConnected("com"));
        // Only an end delimiter is set, so exactly the three bytes "hi\r" reach the other end.
        var sent = await host.Run<SerialSendNode>("SerialSend", n => { n.ChannelKey = "com"; n.SendItems = [new() { Source = Literal("hi"), EndDelimiter = "\r" }]; });
        Assert.True(sent.IsSuccess, sent.Message);
        var buffer = new byte[3];
        pty.Peer.ReadExactly(buffer);
        Assert.Equal("hi\r"u8.ToArray(), buffer);
        pty.Peer.Write("ok\r"u8);
        var read = await host.Run<SerialReadNode>("SerialRead", n => { n.ChannelKey = "com"; n.ReadItems = [Item(Flow("reply"), "\r")]; });
        Assert.Equal("ok", read.Output);
        Assert.Equal("ok", host.Context.GetVariable("reply"));
        await host.Run<SerialLinkNode>("SerialLink", n => { n.ChannelKey = "com"; n.Mode = "Close"; });
        Assert.False(host.IsConnected("com"));
    }

    [Fact]
    public void GetChannels_ListsEachChannelWithItsProtocol()
    {
        var host = Create(("a", "tcp://127.0.0.1:9"), ("b", "serial://COM3?baud=9600"), ("c", "modbus-tcp://localhost:502"),
            ("d", "modbus-rtu:///dev/ttyS0?baud=9600"), ("e", "plc://localhost"));
        var channels = host.Resolve<ICommNodeService>().GetChannels();
        // Channels come back in definition order, each with its URI scheme as the protocol.
        Assert.Equal(["a", "b", "c", "d", "e"], channels.Select(c => c.ChannelKey));
        Assert.Equal(["tcp", "serial", "modbus-tcp", "modbus-rtu", "plc"], channels.Select(c => c.Protocol));
    }

    [Fact]
    public async Task Read_DelimitersOverSeveralChunks_LoopWait_AndLengthCap()
    {
        using var peer = await TcpPeer.OpenAsync();
        // With LoopWait the read keeps taking chunks until the end delimiter. It joins "ab", "c"
        // and "d" and drops the text before "#".
        var reading = Read(peer, new CommReadBindingItem { Target = Flow("r"), StartDelimiter = "#", EndDelimiter = "!", LoopWait = true });
        peer.Send("noise#ab");
        await Task.Delay(100);
        peer.Send("c");
        await Task.Delay(100);
        peer.Send("d!");
        Assert.Equal("abcd", (await reading).Output);

        foreach (var loopWait in new[] { false, true })
        {
            peer.Send("junk");
            // "junk" has neither delimiter. Without LoopWait the read expects "" and leaves
            // "#data!" for the next read; with LoopWait it waits and returns "data".
            var waiting = peer.Host.Run<TcpReadNode>("TcpRead", n => { n.ChannelKey = "tcp"; n.LoopWait = loopWait; n.ReadItems = [Item(Flow("r"), "!", "#")]; });
            await Task.Delay(200);
            peer.Send("#data!");
            Assert.Equal(loopWait ? "data" : "", (await waiting).Output);
            if (!loopWait)
                Assert.Equal("data", (await Read(peer, Item(Flow("r"), "!", "#"))).Output);
        }

        peer.Send("abcdef");
        // With Length 3 and no delimiters, the read takes the first three characters of "abcdef".
        Assert.Equal("abc", (await Read(peer, new CommReadBindingItem { Target = Flow("r"), Length = 3 })).Output);
    }

    [Fact]
    public async Task HexAndGbkText_AreSentAndReadInTheirEncoding()
    {
        using var peer = await TcpPeer.OpenAsync();
        var gbk = Encoding.GetEncoding("GBK");
        var sent = await peer.Host.Run<TcpSendNode>("TcpSend", n => { n.ChannelKey = "tcp"; n.SendItems = [new() { Source = Literal("中文"), Encoding = "GBK" }]; });
        Assert.True(sent.IsSuccess, sent.Message);
        // GBK uses two bytes per Chinese character, so "中文" is four bytes.
        Assert.Equal(gbk.GetBytes("中文"), peer.Receive(4));

        peer.Send([.. gbk.GetBytes("温度"), .. "!"u8]);
        Assert.Equal("温度", (await Read(peer, new CommReadBindingItem { Target = Flow("r"), Encoding = "GBK", EndDelimiter = "!" })).Output);
        peer.Send(0x0A, 0xFF, 0x03);
        // In hex mode the end delimiter "03" is a byte. The bytes before it come back as
        // upper-case hex with no spaces.
        Assert.Equal("0AFF", (await Read(peer, new CommReadBindingItem { Target = Flow("r"), IsHex = true, EndDelimiter = "03" })).Output);
    }

    [Theory]
    [InlineData("TcpLink")]
    [InlineData("TcpSend")]
    [InlineData("TcpRead")]
    [InlineData("SerialLink")]
    [InlineData("SerialSend")]
    [InlineData("SerialRead")]
    public async Task EmptyChannelKey_Fails(string id)
    {
        var host = Create();
        var result = await host.RunAsync(host.CreateNode(id));
        Assert.False(result.IsSuccess);
        // The message prefix differs per node, so only its end is compared.
        Assert.EndsWith("通道不能为空", result.Message);
    }

    [Fact]
    public async Task Read_IntoMissingOrReadOnlyGlobal_OrWithNoTarget_Fails()
    {
        using var peer = await TcpPeer.OpenAsync();
        peer.Host.Variables.Define("System/Version", "版本", "1.0", VarAccess.ReadOnly);
        (ResourceValue Target, string Message)[] cases =
        [
            (Global("Line/Missing"), "通讯读取目标全局变量不存在: "),
            (Global("System/Version"), "TCP读取目标为只读系统变量，禁止写入: System/Version (地址: )"),
            (new ResourceValue(), "TCP读取项未配置变量绑定: "),
        ];
        foreach (var (target, message) in cases)
        {
            // A reply is queued before each case, so the read does not fail for want of data.
            peer.Send("v!");
            var result = await Read(peer, Item(target));
            Assert.False(result.IsSuccess);
            Assert.Equal(message, result.Message);
        }
        // The refused read left the read-only global at its defined value.
        Assert.Equal("1.0", peer.Host.Variables.Get("System/Version")!.Value.Value);
    }
}
