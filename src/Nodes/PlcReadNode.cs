/*
 * Reads a batch of PLC items from one channel through IPlcNodeService, hands each value to
 * CommReadTargetWriter, and returns the values as "Out". The service returns typed values, so no
 * local byte decoding happens. The address is passed on unchanged, with no function code prefix.
 * Items run in list order, and the first exception ends the batch as a failure, with targets of
 * earlier items already written.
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
/// PLC 读取节点：通过 <see cref="IPlcNodeService"/> 按配置的寄存器地址读值并分发给变量或流程上下文。
/// </summary>
[Transient]
[FlowNode("PlcRead", FlowNodeGroup.Data, "PLC读取", Icon = "Receive", IconAsset = "ImgInput.png")]
[FlowNodeSettings("comm.plc-read", Title = "PLC读取设置", PreferredWidth = 980, PreferredHeight = 700)]
public class PlcReadNode : FlowNodeBase
{
    private readonly IPlcNodeService? _plcNodeService;
    private readonly IVariableService? _variableService;

    [Param(Label = "通道", Kind = ParamKind.Options, OptionsProvider = "CommChannel", Group = "标识", Order = 0)]
    public string ChannelKey { get; set; } = string.Empty;

    [Param(Label = "读取项", Group = "参数", Order = 1,
        Description = "批量读取项列表")]
    public List<PlcReadBindingItem> ReadItems { get; set; } = new();

    public PlcReadNode(ILogService? logger = null, IPlcNodeService? plcNodeService = null, IVariableService? variableService = null) : base(logger)
    {
        Name = "PLC读取";
        _plcNodeService = plcNodeService;
        _variableService = variableService;
    }

    /// <summary>
    /// 执行 PLC 读取：按配置从 PLC 端读取值，经换算后分发到绑定的变量或流程上下文。
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ChannelKey))
            return Task.FromResult(Failure("PLC 通道不能为空"));

        // Items with a blank Address are dropped without a message. Only an empty remainder fails
        // the node.
        var items = ReadItems.FindAll(item => !string.IsNullOrWhiteSpace(item.Address));
        if (items.Count == 0)
            return Task.FromResult(Failure("PLC 读取项不能为空"));

        Logger?.Debug($"PLC读取: {ChannelKey}, 数量={items.Count}");

        // The service is checked after validation, so configuration errors are reported first.
        if (_plcNodeService == null)
        {
            Logger?.Error("PLC读取失败：PLC 通讯未启动");
            return Task.FromResult(Failure("PLC 未动作：PLC 通讯未启动，命令未下发。"));
        }

        try
        {
            var results = new List<object>();
            foreach (var item in items)
            {
                // DataType and Length go to the service as they are. Type handling happens in the
                // service, not in this node.
                var readDef = new PlcReadItemDef
                {
                    Address = item.Address,
                    DataType = item.DataType,
                    Length = item.Length
                };

                var result = _plcNodeService.Read(ChannelKey, readDef);
                // This uses the same target writer as the Modbus read node, with "PLC" in both
                // label positions instead of "Modbus" and "通讯".
                CommReadTargetWriter.Apply(context, _variableService, item.Address, item.Target, "PLC", 0, result, "PLC");
                results.Add(result);
            }

            // A single item returns its bare value, and several items return a list in item order.
            return Task.FromResult(Success(results.Count == 1 ? results[0] : results, "Out"));
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a failure result here. Values
            // already pushed to targets stay in place.
            Logger?.Error("PLC读取失败: " + ex.Message);
            return Task.FromResult(Failure(ex.Message));
        }
    }
}
