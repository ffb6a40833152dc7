/*
 * Writes a batch of Modbus items to one channel. For each item with an address, ExecuteAsync
 * resolves the source value from the flow context or a variable through CommNodePayloadHelper. It
 * converts the value by the item's encoding and hex flag, then writes it with the function code
 * folded into the address. Items run in list order, and the first exception stops the batch, so
 * earlier writes are already sent.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.FlowNodes.Comm.Nodes;

/// <summary>
/// Modbus 写入节点：按配置的寄存器地址和写入值执行 Modbus 写操作。
/// </summary>
[Transient]
[FlowNode("ModbusWrite", FlowNodeGroup.Data, "Modbus写入", Icon = "Send", IconAsset = "ImgSetVar.png")]
public class ModbusWriteNode : FlowNodeBase
{
    private readonly ICommNodeService? _commNodeService;
    private readonly IVariableService? _variableService;

    [Param(Label = "通道 Key", Kind = ParamKind.Options, OptionsProvider = "CommChannel", Group = "连接", Order = 0,
        Description = "从通讯配置界面选择的稳定通道 Key")]
    public string ChannelKey { get; set; } = string.Empty;

    [Param(Label = "写入项", Group = "数据", Order = 1,
        Description = "批量写入项列表")]
    public List<CommWriteBindingItem> WriteItems { get; set; } = new();

    /// <summary>
    /// 可用功能码列表。
    /// </summary>
    public static readonly int[] FunctionCodeOptions = { 1, 2, 3, 4, 5, 6, 15, 16 };

    public ModbusWriteNode(ILogService? logger = null, ICommNodeService? commNodeService = null, IVariableService? variableService = null)
        : base(logger)
    {
        Name = "Modbus写入";
        _commNodeService = commNodeService;
        _variableService = variableService;
    }

    /// <summary>
    /// 执行 Modbus 写入：按配置从变量或流程上下文取值，经换算后写到 Modbus 端指定地址。
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ChannelKey))
            return Task.FromResult(Failure("Modbus 通道不能为空"));

        // Items with a blank Address are skipped without notice. The node fails only when none are
        // left.
        var items = WriteItems.FindAll(item => !string.IsNullOrWhiteSpace(item.Address));
        if (items.Count == 0)
            return Task.FromResult(Failure("Modbus 写入项不能为空"));

        Logger?.Debug($"Modbus写入: {ChannelKey}, 数量={items.Count}");

        // The service check runs after validation, so configuration errors are reported before a
        // missing service.
        if (_commNodeService == null)
        {
            Logger?.Error("Modbus写入失败：通讯服务未启动");
            return Task.FromResult(Failure("Modbus写入未执行：通讯服务未启动，报文未发出。"));
        }

        try
        {
            foreach (var item in items)
            {
                var sourceValue = CommNodePayloadHelper.ResolveSendValue(
                    context, item.Source, item.Address, _variableService, "Modbus");
                // The conversion uses only the encoding and hex flag. The data type travels
                // separately in the write definition below.
                var content = CommNodePayloadHelper.ConvertValue(item.Encoding, item.IsHex, sourceValue);

                // For example, function code 16 with address "200" gives "x=16;200", the same
                // format the read node uses.
                var fullAddress = $"x={item.FunctionCode};{item.Address}";
                _commNodeService.Write(ChannelKey, new CommWriteItemDef
                {
                    Address = fullAddress, DataType = item.DataType,
                    Encoding = item.Encoding, IsHex = item.IsHex
                }, content, ct);
            }

            // Success carries no output value, unlike the read node, which returns what it read.
            return Task.FromResult(Success());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation was rethrown above. Any other exception ends the remaining writes and
            // becomes a failure result.
            Logger?.Error("Modbus写入失败: " + ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }
}
