/*
 * Test helpers that load the comm nodes module through the host's plug-in loader and give tests a
 * live far end. TestHost builds a FlowHost over (key, connection string) channels and runs nodes
 * by their id. TcpPeer listens on loopback, has the TcpLink node open channel "tcp" to it, and
 * then accepts that connection. PtyPair starts socat to link two ptys, so one end can serve a
 * channel while the test reads and writes the other.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Host;

namespace Plugin.FlowNodes.Comm.Tests;

internal static class TestHost
{
    /// <summary>The module loaded as the host loads it, over channels given as (key, connection string).</summary>
    public static FlowHost Create(params (string Key, string ConnectionString)[] channels)
        => new(channels.Select(c => new CommChannelDefinition(c.Key, "通道 " + c.Key, c.ConnectionString)).ToList(), typeof(CommNodesModule).Assembly);

    /// <summary>Creates the node by its [FlowNode] id, sets its parameters and runs it on the host's flow context.</summary>
    public static Task<FlowNodeResult> Run<T>(this FlowHost host, string id, Action<T> configure) where T : FlowNodeBase
    {
        var node = (T)host.CreateNode(id);
        configure(node);
        return host.RunAsync(node);
    }

    /// <summary>
    /// Asks the ICommNodeService that the container resolves, not the host's ICommService.
    /// </summary>
    public static bool IsConnected(this FlowHost host, string key) => host.Resolve<ICommNodeService>().IsConnected(key);

    public static LiteralValue Literal(object value) => new() { Value = value };

    public static ResourceValue Global(string path) => new() { ResourceId = "Variable", Path = path };

    public static ResourceValue Flow(string name) => new() { ResourceId = "Flow", Path = name };
}

/// <summary>A TCP peer on 127.0.0.1 and a host whose channel "tcp" the TcpLink node has opened to it.</summary>
internal sealed class TcpPeer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which is read back from LocalEndpoint to build the
    /// channel's connection string.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private Socket _socket = null!;

    public FlowHost Host { get; private set; } = null!;

    public static async Task<TcpPeer> OpenAsync()
    {
        var peer = new TcpPeer();
        peer._listener.Start();
        peer.Host = TestHost.Create(("tcp", $"tcp://127.0.0.1:{((IPEndPoint)peer._listener.LocalEndpoint).Port}"));
        // The listener is already started, so the node's connect waits in the backlog until
        // AcceptAsync below takes it.
        var result = await peer.Host.Run<Nodes.TcpLinkNode>("TcpLink", n => n.ChannelKey = "tcp");
        Assert.True(result.IsSuccess, result.Message);
        await peer.AcceptAsync();
        return peer;
    }

    public async Task AcceptAsync() => _socket = await _listener.AcceptSocketAsync();

    public void Send(params byte[] data) => _socket.Send(data);

    public void Send(string text) => Send(System.Text.Encoding.UTF8.GetBytes(text));

    public byte[] Receive(int count)
    {
        var data = new byte[count];
        _socket.ReceiveTimeout = 5000;
        // Socket.Receive may return fewer bytes than asked, so this loops until count bytes have
        // arrived. The 5000 ms timeout makes a missing reply throw instead of hanging.
        for (var read = 0; read < count; read += _socket.Receive(data, read, count - read, SocketFlags.None)) { }
        return data;
    }

    public void Dispose()
    {
        _socket.Dispose();
        _listener.Dispose();
    }
}

/// <summary>A pty pair made by socat: Port is the channel's side, Peer the other end.</summary>
internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;

    public PtyPair()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Port = Path.Combine(folder, "port");
        var peer = Path.Combine(folder, "peer");
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={peer}");
        // Polls every 20 ms until socat has made both links, failing after 5 seconds.
        for (var wait = Stopwatch.StartNew(); !File.Exists(Port) || !File.Exists(peer); Thread.Sleep(20))
            Assert.True(wait.ElapsedMilliseconds < 5000, "socat made no pty pair");
        // A buffer size of 1 turns off FileStream buffering, so each write goes straight to the
        // pty.
        Peer = new FileStream(peer, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
    }

    public string Port { get; }

    public FileStream Peer { get; }

    public void Dispose()
    {
        Peer.Dispose();
        _socat.Kill();
    }
}
