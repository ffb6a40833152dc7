/*
 * Reads a batch of Modbus items from one channel, hands each value to CommReadTargetWriter, and
 * returns the values as the node's "Out" result. ExecuteAsync first checks the channel key, the
 * items and the service. For each item it then builds a read definition whose address carries the
 * function code. It reads either through the typed method of the concrete CommNodeService or as
 * raw bytes decoded by ConvertResult. Items run in list order, so targets of earlier items are
 * already written when a later item throws.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.FlowNodes.Comm.Nodes;

/// <summary>
/// Modbus 读取节点。通过 <see cref="ICommNodeService"/> 按配置的寄存器地址读值并分发给变量或流程上下文。
/// </summary>
[Transient]
[FlowNode("ModbusRead", FlowNodeGroup.Data, "Modbus读取", Icon = "Receive", IconAsset = "ImgInput.png")]
public class ModbusReadNode : FlowNodeBase
{
    /// <summary>
    /// Both services are optional. A null communication service makes ExecuteAsync fail before any
    /// item is read, while the variable service is passed to the target writer as it is, null or
    /// not.
    /// </summary>
    private readonly ICommNodeService? _commNodeService;
    private readonly IVariableService? _variableService;

    [Param(Label = "通道 Key", Kind = ParamKind.Options, OptionsProvider = "CommChannel", Group = "连接", Order = 0,
        Description = "从通讯配置界面选择的稳定通道 Key")]
    public string ChannelKey { get; set; } = string.Empty;

    [Param(Label = "读取项", Group = "数据", Order = 1,
        Description = "批量读取项列表")]
    public List<CommReadBindingItem> ReadItems { get; set; } = new();

    /// <summary>
    /// 可用功能码列表。
    /// </summary>
    public static readonly int[] FunctionCodeOptions = { 1, 2, 3, 4, 5, 6, 15, 16 };

    public ModbusReadNode(ILogService? logger = null, ICommNodeService? commNodeService = null, IVariableService? variableService = null)
        : base(logger)
    {
        Name = "Modbus读取";
        _commNodeService = commNodeService;
        _variableService = variableService;
    }

    /// <summary>
    /// 执行 Modbus 读取：按配置从 Modbus 端读取值，经换算后分发到绑定的变量或流程上下文。
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ChannelKey))
            return Task.FromResult(Failure("Modbus 通道不能为空"));

        // Items with a null, empty or whitespace Address are dropped without a message. The node
        // fails only when no item is left.
        var items = ReadItems.FindAll(item => !string.IsNullOrWhiteSpace(item.Address));
        if (items.Count == 0)
            return Task.FromResult(Failure("Modbus 读取项不能为空"));

        Logger?.Debug($"Modbus读取: {ChannelKey}, 数量={items.Count}");

        if (_commNodeService == null)
        {
            Logger?.Error("Modbus读取失败：通讯服务未启动");
            return Task.FromResult(Failure("Modbus读取未执行：通讯服务未启动，报文未发出。"));
        }

        try
        {
            // The typed read exists only on the concrete CommNodeService. With any other
            // ICommNodeService implementation svc is null, and every item takes the raw read path
            // below.
            var svc = _commNodeService as Plugin.FlowNodes.Comm.Services.CommNodeService;
            var results = new List<object>();
            foreach (var item in items)
            {
                // The function code is folded into the address string. For example, function code
                // 3 with address "100" becomes "x=3;100".
                var fullAddress = $"x={item.FunctionCode};{item.Address}";
                var readDef = new CommReadItemDef
                {
                    Address = fullAddress, DataType = item.DataType,
                    Length = item.Length, Encoding = item.Encoding, IsHex = item.IsHex
                };

                object result;
                // Only non-hex, non-String items on the concrete service use the typed read. Hex
                // items, String items, and every item when svc is null read raw bytes and decode
                // them locally.
                if (svc != null && !item.IsHex && item.DataType != "String")
                {
                    // 类型安全读取：直接返回已还原的值
                    result = svc.ReadModbusTyped(ChannelKey, readDef, ct);
                }
                else
                {
                    // Hex或String模式：走通用读取 + 类型转换
                    var data = _commNodeService.Read(ChannelKey, readDef, ct);
                    result = ConvertResult(item.DataType, item.Encoding, item.IsHex, data);
                }

                ApplyReadTargets(context, item, result);
                results.Add(result);
            }

            // A single item yields its bare value instead of a one-element list, so the shape of
            // "Out" depends on how many items pass the address filter.
            return Task.FromResult(Success(results.Count == 1 ? results[0] : results, "Out"));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is rethrown by the catch above. Any other exception, including one
            // thrown by a middle item, becomes a failure result carrying its message.
            Logger?.Error("Modbus读取失败: " + ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }

    private void ApplyReadTargets(IFlowContext context, CommReadBindingItem item, object value)
    {
        CommReadTargetWriter.Apply(context, _variableService, item.Address, item.Target, "Modbus", 0, value, "通讯");
    }

    /// <summary>
    /// Hex mode ignores the data type. For example, the bytes 0x01 0xAB become "01AB". Numbers are
    /// decoded with BitConverter in the host byte order. A buffer shorter than the type needs
    /// yields zero or false instead of throwing. Strings lose trailing NUL characters, and an
    /// unknown data type is read as a 16-bit integer.
    /// </summary>
    private static object ConvertResult(string dataType, string encoding, bool isHex, byte[] data)
    {
        if (isHex)
            return BitConverter.ToString(data).Replace("-", "");

        return dataType switch
        {
            "Bool" => data.Length >= 1 ? data[0] != 0 : false,
            "Int" => data.Length >= 2 ? BitConverter.ToInt16(data, 0) : (short)0,
            "DInt" => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
            "Real" => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0f,
            "String" => CommNodePayloadHelper.ResolveEncoding(encoding).GetString(data).TrimEnd('\0'),
            _ => data.Length >= 2 ? BitConverter.ToInt16(data, 0) : (short)0
        };
    }

    /// <summary>
    /// "true" and "false" parse in any case. Otherwise any number whose magnitude exceeds
    /// double.Epsilon counts as true, so "0" and "0.0" give false and "2" gives true.
    /// </summary>
    private static bool ParseBool(string text)
    {
        if (bool.TryParse(text, out var boolValue)) return boolValue;
        if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var numeric))
            return Math.Abs(numeric) > double.Epsilon;
        return string.Equals(text, "1", StringComparison.OrdinalIgnoreCase);
    }
}
