// Stand-in for the host's flow SDK: node base class, flow context, parameter metadata and values,
// the comm and PLC node service interfaces and the binding item models.
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions
{
    public abstract class FlowNodeBase
    {
        protected FlowNodeBase(ILogService? logger) => Logger = logger;

        public string Name { get; set; } = string.Empty;

        protected ILogService? Logger { get; }

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success(object? output = null, string port = "Out")
            => new() { IsSuccess = true, Output = output, Port = port };

        protected FlowNodeResult Failure(string message) => new() { Message = message };
    }

    /// <summary>The variables of one flow run.</summary>
    public interface IFlowContext
    {
        object? GetVariable(string name);
        void SetVariable(string name, object? value);
    }

    public interface ICommNodeService
    {
        IReadOnlyList<CommChannelDescriptor> GetChannels();
        Task ConnectAsync(string channelKey, CancellationToken ct = default);
        Task DisconnectAsync(string channelName, CancellationToken ct = default);
        bool IsConnected(string channelName);
        byte[] Read(string channelName, CommReadItemDef item);
        byte[] Read(string channelName, CommReadItemDef item, CancellationToken ct);
        byte[] Read(string channelName, CommReadItemDef item, string startDelimiter, string endDelimiter, bool loopWait, int timeoutMs);
        byte[] Read(string channelName, CommReadItemDef item, string startDelimiter, string endDelimiter, bool loopWait, int timeoutMs, CancellationToken ct);
        void Write(string channelName, CommWriteItemDef item, byte[] value);
        void Write(string channelName, CommWriteItemDef item, byte[] value, CancellationToken ct);
    }

    public interface IPlcNodeService
    {
        bool IsConnected(string channelKey);
        Task ConnectAsync(string channelKey, CancellationToken ct);
        Task DisconnectAsync(string channelKey, CancellationToken ct);
        object Read(string channelKey, PlcReadItemDef item);
        void Write(string channelKey, PlcWriteItemDef item, object value);
    }

    public sealed class CommChannelDescriptor
    {
        public string ChannelKey { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
    }

    public sealed class CommReadItemDef
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int Length { get; set; }
        public string Encoding { get; set; } = string.Empty;
        public bool IsHex { get; set; }
    }

    public sealed class CommWriteItemDef
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public string Encoding { get; set; } = string.Empty;
        public bool IsHex { get; set; }
    }

    public sealed class PlcReadItemDef
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int Length { get; set; }
    }

    public sealed class PlcWriteItemDef
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int Length { get; set; }
    }

    public sealed class CommReadBindingItem
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int Length { get; set; }
        public string Encoding { get; set; } = string.Empty;
        public bool IsHex { get; set; }
        public string StartDelimiter { get; set; } = string.Empty;
        public string EndDelimiter { get; set; } = string.Empty;
        public bool LoopWait { get; set; }
        public int FunctionCode { get; set; }
        public ResourceValue Target { get; set; } = new();
    }

    public sealed class CommWriteBindingItem
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public string Encoding { get; set; } = string.Empty;
        public bool IsHex { get; set; }
        public string StartDelimiter { get; set; } = string.Empty;
        public string EndDelimiter { get; set; } = string.Empty;
        public int FunctionCode { get; set; }
        public ParamValue Source { get; set; } = new LiteralValue();
    }

    public sealed class PlcReadBindingItem
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int Length { get; set; }
        public ResourceValue Target { get; set; } = new();
    }

    public sealed class PlcWriteBindingItem
    {
        public string Address { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int Length { get; set; }
        public ParamValue Source { get; set; } = new LiteralValue();
    }
}

namespace SDM.Flow.Abstractions.Metadata
{
    public enum FlowNodeGroup
    {
        Data,
        Communication
    }

    public enum ParamKind
    {
        Options,
        Choice
    }

    /// <summary>Names a node type for the flow editor; the id is what a flow refers to.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute(string id, FlowNodeGroup group, string title) : Attribute
    {
        public string Id { get; } = id;
        public FlowNodeGroup Group { get; } = group;
        public string Title { get; } = title;
        public string Icon { get; set; } = string.Empty;
        public string IconAsset { get; set; } = string.Empty;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeSettingsAttribute(string key) : Attribute
    {
        public string Key { get; } = key;
        public string Title { get; set; } = string.Empty;
        public int PreferredWidth { get; set; }
        public int PreferredHeight { get; set; }
    }

    /// <summary>A node property that the user fills in the flow editor.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        public string Label { get; set; } = string.Empty;
        public ParamKind Kind { get; set; }
        public string OptionsProvider { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public int Order { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParamOptionAttribute(string value, string label) : Attribute
    {
        public string Value { get; } = value;
        public string Label { get; } = label;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamRangeAttribute(double min, double max) : Attribute
    {
        public double Min { get; } = min;
        public double Max { get; } = max;
        public double Step { get; set; }
        public string Unit { get; set; } = string.Empty;
    }
}

namespace SDM.Flow.Abstractions.Values
{
    /// <summary>A parameter that is either a literal or a reference to a variable.</summary>
    public abstract class ParamValue
    {
        public virtual bool IsEmpty => false;

        public abstract object? Resolve(IFlowContext context);
    }

    public sealed class LiteralValue : ParamValue
    {
        public object? Value { get; set; }

        public override bool IsEmpty => Value is null or "";

        public override object? Resolve(IFlowContext context) => Value;
    }

    /// <summary>ResourceId "Variable" names a global variable by path; any other id a flow variable.</summary>
    public sealed class ResourceValue : ParamValue
    {
        public string ResourceId { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;

        public override bool IsEmpty => string.IsNullOrWhiteSpace(Path);

        public override object? Resolve(IFlowContext context) => IsEmpty ? null : context.GetVariable(Path);
    }
}

namespace SDM.Flow.Models
{
    public sealed class FlowNodeResult
    {
        public bool IsSuccess { get; init; }
        public object? Output { get; init; }
        public string? Port { get; init; }
        public string? Message { get; init; }
    }
}
