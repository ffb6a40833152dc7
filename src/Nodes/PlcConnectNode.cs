/*
 * Connects or disconnects a PLC channel by key through IPlcNodeService. It connects only when the
 * service reports the channel down, unless a forced reconnect is requested. Unlike the Modbus link
 * nodes, it checks the service before the channel key and catches every exception, cancellation
 * included, as a failure result.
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
/// PLC 通道状态节点：通过 <see cref="IPlcNodeService"/> 显式连接/断开 PLC 通道。
/// </summary>
[Transient]
[FlowNode("PlcConnect", FlowNodeGroup.Data, "PLC连接", Icon = "Comm", IconAsset = "ImgPLC.png")]
public class PlcConnectNode : FlowNodeBase
{
    private readonly IPlcNodeService? _plcNodeService;

    [Param(Label = "通道", Kind = ParamKind.Options, OptionsProvider = "CommChannel", Group = "标识", Order = 0)]
    public string ChannelKey { get; set; } = string.Empty;

    /// <summary>
    /// Mode has no option list. Only the exact string "Open" connects, and every other value
    /// disconnects.
    /// </summary>
    [Param(Label = "操作模式", Group = "参数", Order = 1)]
    public string Mode { get; set; } = "Open";

    [Param(Label = "已连接时强制重连", Group = "参数", Order = 2)]
    public bool ReconnectIfConnected { get; set; } = false;

    public PlcConnectNode(ILogService? logger = null, IPlcNodeService? plcNodeService = null) : base(logger)
    {
        Name = "PLC连接";
        _plcNodeService = plcNodeService;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // This is logged before any check, so empty keys and a missing service are still logged.
        Logger?.Debug($"PLC通道 {Mode}: {ChannelKey}");

        if (_plcNodeService == null)
        {
            Logger?.Error("PLC通道操作失败：PLC 通讯未启动");
            return Failure("PLC 未动作：PLC 通讯未启动，命令未下发。");
        }

        if (string.IsNullOrWhiteSpace(ChannelKey))
        {
            return Failure("PLC 通道不能为空");
        }

        try
        {
            if (Mode == "Open")
            {
                // 已连接检测：避免重复连接
                // An existing connection is left as is unless ReconnectIfConnected is set, in
                // which case it is torn down before reconnecting.
                if (!_plcNodeService.IsConnected(ChannelKey))
                {
                    await _plcNodeService.ConnectAsync(ChannelKey, default);
                }
                else if (ReconnectIfConnected)
                {
                    // A forced reconnect disconnects first, so the following connect always starts
                    // from a closed channel.
                    await _plcNodeService.DisconnectAsync(ChannelKey, default);
                    await _plcNodeService.ConnectAsync(ChannelKey, default);
                }
                else
                {
                    Logger?.Debug($"PLC通道已连接，跳过重复连接: {ChannelKey}");
                }
            }
            else
            {
                // Disconnect runs without checking whether the channel is currently connected.
                await _plcNodeService.DisconnectAsync(ChannelKey, default);
            }

            return Success();
        }
        catch (Exception ex)
        {
            // This catch has no separate cancellation clause, so an OperationCanceledException
            // also ends here as a failure with its message.
            Logger?.Error("PLC通道操作失败: " + ex.Message);
            return Failure(ex.Message);
        }
    }
}
