// Replacement for the host's comm core (ICommService), made from the channel definitions.
// tcp://HOST:PORT channels are TCP clients and serial:///dev/PATH?baud=9600 (or serial://COM3?baud=9600)
// channels are serial ports: both do real I/O. modbus-tcp:// and modbus-rtu:// channels open no socket
// or port: each keeps a plain in-memory stand-in of the slave device's coil and register tables.
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using SDM.Core.Abstractions;

namespace SDM.Host
{
    public sealed class CommService : ICommService
    {
        private readonly IReadOnlyList<CommChannelDefinition> _definitions;
        private readonly Dictionary<string, Channel> _channels = new(StringComparer.OrdinalIgnoreCase);

        public CommService(IReadOnlyList<CommChannelDefinition> definitions)
        {
            _definitions = definitions;
            foreach (var definition in definitions)
            {
                Channel? channel = Channel.ProtocolOf(definition) switch
                {
                    "tcp" => new TcpChannel(definition),
                    "serial" => new SerialChannel(definition),
                    "modbus-tcp" or "modbus-rtu" => new ModbusSlave(definition),
                    _ => null
                };
                if (channel != null)
                    _channels[definition.Key] = channel;
            }
        }

        public IReadOnlyList<CommChannelDefinition> GetChannelDefinitions() => _definitions;

        public ICommChannel GetChannel(string key) => Find(key);

        public Task ConnectAsync(string key, CancellationToken ct) => Find(key).ConnectAsync(ct);

        public Task DisconnectAsync(string key, CancellationToken ct) => Find(key).DisconnectAsync(ct);

        public bool IsChannelConnected(string key) => Find(key).IsConnected;

        public Task SendAsync(string key, byte[] data, CancellationToken ct) => Find<StreamChannel>(key).SendAsync(data, ct);

        public Task<byte[]> ReceiveAsync(string key, CancellationToken ct) => Find<StreamChannel>(key).ReceiveAsync(ct);

        public byte[] ReadModbus(string key, string address, int quantity) => Find<ModbusSlave>(key).Read(address, quantity);

        public object? ReadModbusTyped(string key, string address, string dataType, int quantity)
            => Find<ModbusSlave>(key).ReadTyped(address, dataType, quantity);

        public void WriteModbus(string key, string address, byte[] value) => Find<ModbusSlave>(key).Write(address, value);

        public void WriteModbusTyped(string key, string address, string dataType, string value)
            => Find<ModbusSlave>(key).WriteTyped(address, dataType, value);

        private Channel Find(string key)
            => _channels.TryGetValue(key, out var channel) ? channel : throw new InvalidOperationException("通道不存在或协议不受支持: " + key);

        private T Find<T>(string key) where T : Channel
            => Find(key) as T ?? throw new InvalidOperationException("通道不支持此操作: " + key);
    }

    internal abstract class Channel(CommChannelDefinition definition) : ICommChannel
    {
        protected CommChannelDefinition Definition { get; } = definition;

        public string Protocol => ProtocolOf(Definition);

        public abstract bool IsConnected { get; }

        public abstract Task ConnectAsync(CancellationToken ct = default);

        public abstract Task DisconnectAsync(CancellationToken ct = default);

        public static string ProtocolOf(CommChannelDefinition definition)
            => Uri.TryCreate(definition.ConnectionString, UriKind.Absolute, out var uri) ? uri.Scheme.ToLowerInvariant() : "unknown";

        protected InvalidOperationException NotConnected() => new("通道未连接: " + Definition.Key);
    }

    /// <summary>A byte stream: send writes all the bytes, receive returns the next bytes that arrive.</summary>
    internal abstract class StreamChannel(CommChannelDefinition definition) : Channel(definition)
    {
        protected abstract Stream? Stream { get; }

        public async Task SendAsync(byte[] data, CancellationToken ct) => await OpenStream().WriteAsync(data, ct);

        /// <summary>An empty array once the peer has closed; cancelling the token throws OperationCanceledException.</summary>
        public async Task<byte[]> ReceiveAsync(CancellationToken ct)
        {
            var buffer = new byte[4096];
            var count = await OpenStream().ReadAsync(buffer, ct);
            return buffer[..count];
        }

        private Stream OpenStream() => IsConnected && Stream != null ? Stream : throw NotConnected();
    }

    internal sealed class TcpChannel(CommChannelDefinition definition) : StreamChannel(definition)
    {
        private TcpClient? _client;

        public override bool IsConnected => _client?.Connected == true;

        protected override Stream? Stream => _client?.GetStream();

        public override async Task ConnectAsync(CancellationToken ct = default)
        {
            if (IsConnected)
                return;
            var uri = new Uri(Definition.ConnectionString);
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(uri.Host, uri.Port, ct);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            _client = client;
        }

        public override Task DisconnectAsync(CancellationToken ct = default)
        {
            _client?.Dispose();
            _client = null;
            return Task.CompletedTask;
        }
    }

    internal sealed class SerialChannel(CommChannelDefinition definition) : StreamChannel(definition)
    {
        private SerialPort? _port;

        public override bool IsConnected => _port?.IsOpen == true;

        protected override Stream? Stream => _port?.BaseStream;

        public override Task ConnectAsync(CancellationToken ct = default)
        {
            if (!IsConnected)
            {
                // serial:///dev/ttyS0?baud=9600 or serial://COM3?baud=9600; the port name keeps its case.
                var rest = Definition.ConnectionString[(Definition.ConnectionString.IndexOf("://", StringComparison.Ordinal) + 3)..];
                var query = rest.IndexOf('?');
                var baud = query < 0 ? null : rest[(query + 1)..].Split('&').FirstOrDefault(p => p.StartsWith("baud=", StringComparison.OrdinalIgnoreCase));
                var port = new SerialPort(query < 0 ? rest : rest[..query], baud == null ? 9600 : int.Parse(baud[5..], CultureInfo.InvariantCulture));
                port.Open();
                _port = port;
            }
            return Task.CompletedTask;
        }

        public override Task DisconnectAsync(CancellationToken ct = default)
        {
            _port?.Dispose();
            _port = null;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A Modbus slave's tables in memory; nothing is opened. Addresses are "x=FUNCTION;ADDRESS":
    /// coils for function codes 1, 2, 5 and 15, 16-bit registers for 3, 4, 6 and 16. Raw bytes are
    /// packed bits for coils and two bytes a register, low byte first, for registers; DInt and Real
    /// take two registers, low word first.
    /// </summary>
    internal sealed class ModbusSlave(CommChannelDefinition definition) : Channel(definition)
    {
        private readonly Dictionary<int, bool> _coils = new();
        private readonly Dictionary<int, ushort> _registers = new();
        private bool _connected;

        public override bool IsConnected => _connected;

        public override Task ConnectAsync(CancellationToken ct = default)
        {
            _connected = true;
            return Task.CompletedTask;
        }

        public override Task DisconnectAsync(CancellationToken ct = default)
        {
            _connected = false;
            return Task.CompletedTask;
        }

        public byte[] Read(string address, int quantity)
        {
            var (coils, start) = Locate(address);
            var bytes = new byte[coils ? (quantity + 7) / 8 : quantity * 2];
            for (var i = 0; i < quantity; i++)
            {
                if (coils)
                    bytes[i / 8] |= (byte)(_coils.GetValueOrDefault(start + i) ? 1 << (i % 8) : 0);
                else
                    BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), _registers.GetValueOrDefault(start + i));
            }
            return bytes;
        }

        public object? ReadTyped(string address, string dataType, int quantity)
        {
            var (coils, start) = Locate(address);
            if (coils)
                return _coils.GetValueOrDefault(start);
            var word = _registers.GetValueOrDefault(start);
            var dword = word | _registers.GetValueOrDefault(start + 1) << 16;
            return dataType switch
            {
                "Bool" => word != 0,
                "DInt" => dword,
                "Real" => BitConverter.Int32BitsToSingle(dword),
                "String" => Encoding.UTF8.GetString(Read(address, quantity)).TrimEnd('\0'),
                _ => (short)word
            };
        }

        public void Write(string address, byte[] value)
        {
            var (coils, start) = Locate(address);
            for (var i = 0; i < (coils ? value.Length * 8 : (value.Length + 1) / 2); i++)
            {
                if (coils)
                    _coils[start + i] = (value[i / 8] >> (i % 8) & 1) != 0;
                else
                    _registers[start + i] = (ushort)(value[i * 2] | (i * 2 + 1 < value.Length ? value[i * 2 + 1] << 8 : 0));
            }
        }

        public void WriteTyped(string address, string dataType, string value)
        {
            var (coils, start) = Locate(address);
            if (coils || dataType == "Bool")
            {
                var on = bool.TryParse(value, out var flag) ? flag : double.Parse(value, CultureInfo.InvariantCulture) != 0;
                if (coils)
                    _coils[start] = on;
                else
                    _registers[start] = (ushort)(on ? 1 : 0);
                return;
            }

            if (dataType == "String")
            {
                Write(address, Encoding.UTF8.GetBytes(value));
                return;
            }

            var dword = dataType switch
            {
                "DInt" => int.Parse(value, CultureInfo.InvariantCulture),
                "Real" => BitConverter.SingleToInt32Bits(float.Parse(value, CultureInfo.InvariantCulture)),
                _ => short.Parse(value, CultureInfo.InvariantCulture)
            };
            _registers[start] = (ushort)dword;
            if (dataType is "DInt" or "Real")
                _registers[start + 1] = (ushort)(dword >> 16);
        }

        /// <summary>Which table ("x=3;100" gives the registers) and the start address.</summary>
        private (bool Coils, int Start) Locate(string address)
        {
            if (!_connected)
                throw NotConnected();
            var parts = address.Split(';');
            if (parts.Length != 2 || !parts[0].StartsWith("x=", StringComparison.Ordinal)
                || !int.TryParse(parts[0][2..], out var function) || !int.TryParse(parts[1], out var start))
                throw new FormatException("Modbus 地址格式错误: " + address);
            return function switch
            {
                1 or 2 or 5 or 15 => (true, start),
                3 or 4 or 6 or 16 => (false, start),
                _ => throw new FormatException("Modbus 功能码不支持: " + function)
            };
        }
    }
}
