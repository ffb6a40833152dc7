/*
 * Opens or closes a Modbus RTU channel as a flow step. In Open mode it fetches the channel object
 * from ICommService, rejects any channel whose protocol is not "modbus-rtu", and connects only
 * when needed. Every other Mode value disconnects by key through the service, without fetching the
 * channel or checking its protocol. Cancellation propagates to the caller, and every other
 * exception becomes a failure result.
 */
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.FlowNodes.Comm.Nodes;

/// <summary>
/// Modbus RTU 连接节点：通过 ICommService 连接或断开 Modbus RTU 协议通道。
/// </summary>
[Transient]
[FlowNode("ModbusRtuLink", FlowNodeGroup.Data, "ModbusRTU连接", Icon = "Comm", IconAsset = "ImgModbusRtu.png")]
public class ModbusRtuLinkNode : FlowNodeBase
{
    private readonly ICommService? _commService;

    [Param(Label = "通道 Key", Kind = ParamKind.Options, OptionsProvider = "CommChannel", Group = "连接", Order = 0,
        Description = "从通讯配置界面选择的稳定通道 Key")]
    public string ChannelKey { get; set; } = string.Empty;

    /// <summary>
    /// Mode is compared ordinally and case-sensitively with "Open". So "open", "Close" or any other
    /// string all take the disconnect branch.
    /// </summary>
    [Param(Label = "操作模式", Kind = ParamKind.Options, Group = "模式", Order = 1)]
    [ParamOption("Open", "打开")][ParamOption("Close", "关闭")]
    public string Mode { get; set; } = "Open";

    [Param(Label = "已连接时重连", Group = "模式", Order = 2, Description = "通道已连接时是否强制重连")]
    public bool ReconnectIfConnected { get; set; } = false;

    [Param(Label = "地址从0开始", Group = "模式", Order = 3)]
    public bool AddressStartWithZero { get; set; } = true;

    [Param(Label = "数据格式", Kind = ParamKind.Options, Group = "数据", Order = 4, Description = "字节序")]
    [ParamOption("ABCD", "ABCD")][ParamOption("BADC", "BADC")][ParamOption("CDAB", "CDAB")][ParamOption("DCBA", "DCBA")]
    public string DataFormat { get; set; } = "CDAB";
    public ModbusRtuLinkNode(ILogService? logger = null, ICommService? commService = null) : base(logger)
    {
        Name = "ModbusRTU连接";
        _commService = commService;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // The key is checked before the service. An empty key is therefore reported even when the
        // service is missing.
        if (string.IsNullOrWhiteSpace(ChannelKey))
            return Failure("未检测到 Modbus 通道，请先到【通讯配置】新增协议为 ModbusRTU 的通道并保存。");

        Logger?.Debug("ModbusRTU " + Mode + ": 通道=" + ChannelKey);

        if (_commService == null)
        {
            Logger?.Error("ModbusRTU通道操作失败：通讯服务未启动");
            return Failure("ModbusRTU未动作：通讯服务未启动，报文未发出。");
        }

        try
        {
            if (Mode == "Open")
            {
                var channel = _commService.GetChannel(ChannelKey);
                // The protocol check ignores case, so "Modbus-RTU" also passes.
                if (!string.Equals(channel.Protocol, "modbus-rtu", StringComparison.OrdinalIgnoreCase))
                    return Failure($"通道类型错误: {ChannelKey} 不是 Modbus RTU 通道");

                // 已连接检测：避免重复连接
                // An existing connection is left as is unless ReconnectIfConnected is set, in
                // which case it is torn down before reconnecting.
                if (!channel.IsConnected)
                {
                    await channel.ConnectAsync(ct);
                }
                else if (ReconnectIfConnected)
                {
                    // A forced reconnect closes the channel first, so ConnectAsync always starts
                    // from a disconnected channel.
                    await channel.DisconnectAsync(ct);
                    await channel.ConnectAsync(ct);
                }
                else
                {
                    Logger?.Debug("ModbusRTU通道已连接，跳过重复连接: " + ChannelKey);
                }
            }
            else
            {
                // Close goes through the service by key rather than through a channel object, so
                // no protocol check applies here.
                await _commService.DisconnectAsync(ChannelKey, ct);
            }

            return Success();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // OperationCanceledException was already rethrown above. Any other failure from
            // GetChannel, connect or disconnect ends here with its message as the result.
            Logger?.Error("ModbusRTU连接失败: " + ex.Message);
            return Failure(ex.Message);
        }
    }
}
