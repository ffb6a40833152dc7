// Stand-in for the host's PLC driver behind IPlcNodeService. The PLC is a device: nothing is opened;
// each channel has an open or closed state and the PLC's memory by address.
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;

namespace SDM.Host
{
    public sealed class PlcService : IPlcNodeService
    {
        private readonly Dictionary<string, Plc> _plcs = new(StringComparer.OrdinalIgnoreCase);

        public PlcService(IEnumerable<CommChannelDefinition> channels)
        {
            foreach (var channel in channels)
                _plcs[channel.Key] = new Plc();
        }

        public bool IsConnected(string channelKey) => Find(channelKey).Connected;

        public Task ConnectAsync(string channelKey, CancellationToken ct)
        {
            Find(channelKey).Connected = true;
            return Task.CompletedTask;
        }

        public Task DisconnectAsync(string channelKey, CancellationToken ct)
        {
            Find(channelKey).Connected = false;
            return Task.CompletedTask;
        }

        /// <summary>The value last written at the address; a fresh address reads as the zero of its type.</summary>
        public object Read(string channelKey, PlcReadItemDef item)
            => Open(channelKey).Memory.TryGetValue(item.Address, out var value)
                ? value
                : item.DataType switch { "Bool" => false, "Real" => 0f, "String" => string.Empty, _ => 0 };

        public void Write(string channelKey, PlcWriteItemDef item, object value) => Open(channelKey).Memory[item.Address] = value;

        private Plc Find(string channelKey)
            => _plcs.TryGetValue(channelKey, out var plc) ? plc : throw new InvalidOperationException("PLC 通道不存在: " + channelKey);

        private Plc Open(string channelKey)
        {
            var plc = Find(channelKey);
            return plc.Connected ? plc : throw new InvalidOperationException("PLC 通道未连接: " + channelKey);
        }

        private sealed class Plc
        {
            public bool Connected;
            public readonly Dictionary<string, object> Memory = new();
        }
    }
}
