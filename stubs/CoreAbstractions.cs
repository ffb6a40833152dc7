// Stand-in for the host's core abstractions: the log and the comm core's interfaces.
namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);
        void Warn(string message);
        void Error(string message, Exception? exception = null);
    }

    /// <summary>A channel as the user configured it; the connection string is a URI whose scheme is the protocol.</summary>
    public sealed record CommChannelDefinition(string Key, string Name, string ConnectionString);

    public interface ICommChannel
    {
        string Protocol { get; }
        bool IsConnected { get; }
        Task ConnectAsync(CancellationToken ct = default);
        Task DisconnectAsync(CancellationToken ct = default);
    }

    public interface ICommService
    {
        IReadOnlyList<CommChannelDefinition> GetChannelDefinitions();
        ICommChannel GetChannel(string key);
        Task ConnectAsync(string key, CancellationToken ct);
        Task DisconnectAsync(string key, CancellationToken ct);
        bool IsChannelConnected(string key);
        Task SendAsync(string key, byte[] data, CancellationToken ct);
        Task<byte[]> ReceiveAsync(string key, CancellationToken ct);
        byte[] ReadModbus(string key, string address, int quantity);
        object? ReadModbusTyped(string key, string address, string dataType, int quantity);
        void WriteModbus(string key, string address, byte[] value);
        void WriteModbusTyped(string key, string address, string dataType, string value);
    }
}
