/*
 * Opens or closes a Modbus TCP channel as a flow step, in the same way the RTU link node does for
 * RTU. Open fetches the channel from ICommService and accepts only the "modbus-tcp" protocol. It
 * then connects when the channel is down, or drops and reopens it when ReconnectIfConnected is
 * set, and otherwise only logs. Any other Mode disconnects by key through the service.
 * Cancellation is rethrown, and other exceptions become failure results.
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
/// Modbus TCP 连接节点：通过 ICommService 连接或断开 Modbus TCP 协议通道。
/// </summary>
[Transient]
[FlowNode("ModbusTcpLink", FlowNodeGroup.Data, "ModbusTCP连接", Icon = "Comm", IconAsset = "ImgModbusTcp.png")]
public class ModbusTcpLinkNode : FlowNodeBase
{
    private readonly ICommService? _commService;

    [Param(Label = "通道 Key", Kind = ParamKind.Options, OptionsProvider = "CommChannel", Group = "连接", Order = 0,
        Description = "从通讯配置界面选择的稳定通道 Key")]
    public string ChannelKey { get; set; } = string.Empty;

    /// <summary>
    /// Only the exact, case-sensitive string "Open" connects. Every other value, not only "Close",
    /// disconnects.
    /// </summary>
    [Param(Label = "操作模式", Kind = ParamKind.Options, Group = "模式", Order = 1)]
    [ParamOption("Open", "打开")][ParamOption("Close", "关闭")]
    public string Mode { get; set; } = "Open";

    [Param(Label = "已连接时重连", Group = "模式", Order = 2, Description = "通道已连接时是否强制重连")]
    public bool ReconnectIfConnected { get; set; } = false;

    /// <summary>
    /// The editor limits this interval to 0 to 60000 ms in steps of 10.
    /// </summary>
    [Param(Label = "读写间隔", Group = "时间", Order = 3)]
    [ParamRange(0, 60000, Step = 10, Unit = "ms")]
    public int SleepTime { get; set; } = 50;

    [Param(Label = "字符串反转", Group = "数据", Order = 4)]
    public bool IsStringReverse { get; set; } = false;

    [Param(Label = "校验消息ID", Group = "模式", Order = 5)]
    public bool IsCheckMessageId { get; set; } = false;

    [Param(Label = "地址从0开始", Group = "模式", Order = 6)]
    public bool AddressStartWithZero { get; set; } = true;

    [Param(Label = "数据格式", Kind = ParamKind.Options, Group = "数据", Order = 7, Description = "字节序")]
    [ParamOption("ABCD", "ABCD")][ParamOption("BADC", "BADC")][ParamOption("CDAB", "CDAB")][ParamOption("DCBA", "DCBA")]
    public string DataFormat { get; set; } = "CDAB";
    public ModbusTcpLinkNode(ILogService? logger = null, ICommService? commService = null) : base(logger)
    {
        Name = "ModbusTCP连接";
        _commService = commService;
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // The empty-key check runs before the service check, so a missing channel is reported
        // first.
        if (string.IsNullOrWhiteSpace(ChannelKey))
            return Failure("未检测到 Modbus 通道，请先到【通讯配置】新增协议为 ModbusTCP 的通道并保存。");

        Logger?.Debug("ModbusTCP " + Mode + ": 通道=" + ChannelKey);

        if (_commService == null)
        {
            Logger?.Error("ModbusTCP通道操作失败：通讯服务未启动");
            return Failure("ModbusTCP未动作：通讯服务未启动，报文未发出。");
        }

        try
        {
            if (Mode == "Open")
            {
                var channel = _commService.GetChannel(ChannelKey);
                // Case is ignored, so "Modbus-TCP" is accepted. A channel of another protocol is
                // refused before any connect call.
                if (!string.Equals(channel.Protocol, "modbus-tcp", StringComparison.OrdinalIgnoreCase))
                    return Failure($"通道类型错误: {ChannelKey} 不是 Modbus TCP 通道");

                // 已连接检测：避免重复连接
                // An existing connection is left as is unless ReconnectIfConnected is set, in
                // which case it is torn down before reconnecting.
                if (!channel.IsConnected)
                {
                    await channel.ConnectAsync(ct);
                }
                else if (ReconnectIfConnected)
                {
                    // The forced reconnect disconnects first and then connects on the same channel
                    // object, so the new session starts from a closed state.
                    await channel.DisconnectAsync(ct);
                    await channel.ConnectAsync(ct);
                }
                else
                {
                    // Without a forced reconnect, an open channel is reused and the node still
                    // reports success.
                    Logger?.Debug("ModbusTCP通道已连接，跳过重复连接: " + ChannelKey);
                }
            }
            else
            {
                // Disconnect is done by key through the service, so a non-TCP channel key is not
                // rejected in this branch.
                await _commService.DisconnectAsync(ChannelKey, ct);
            }

            return Success();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Other exceptions, including ones from GetChannel, ConnectAsync or DisconnectAsync,
            // end as a failure result carrying the exception message.
            Logger?.Error("ModbusTCP连接失败: " + ex.Message);
            return Failure(ex.Message);
        }
    }
}
