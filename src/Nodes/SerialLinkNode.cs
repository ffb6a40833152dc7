/*
 * Opens or closes a configured serial channel through the communication service as one flow step.
 * ExecuteAsync fails when the channel key is blank or no service was supplied. Otherwise it awaits
 * connect or disconnect for that key.
 */
using System.ComponentModel;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;

namespace Plugin.FlowNodes.Comm.Nodes
{
    [Transient]
    [FlowNode("SerialLink", FlowNodeGroup.Communication, "COM连接", Icon = "Comm", IconAsset = "ImgCOM.png")]
    public class SerialLinkNode : FlowNodeBase
    {
        [Param(Label = "通道 Key", Kind = ParamKind.Choice, OptionsProvider = "CommChannel", Group = "连接", Order = 0, Description = "从通讯配置界面选择的稳定通道 Key")]
        public string ChannelKey { get; set; } = string.Empty;

        [Param(Label = "操作模式", Kind = ParamKind.Choice, Group = "模式", Order = 1)]
        [ParamOption("Open", "打开")]
        [ParamOption("Close", "关闭")]
        public string Mode { get; set; } = "Open";

        private readonly ICommService? _commService;

        public SerialLinkNode(ILogService? logger = null, ICommService? commService = null) : base(logger)
        {
            Name = "COM连接";
            _commService = commService;
        }

        public override async Task<FlowNodeResult> ExecuteAsync(SDM.Flow.Abstractions.IFlowContext context, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ChannelKey))
            {
                return Failure("串口通道不能为空");
            }

            Logger?.Debug($"串口 {Mode}: 通道={ChannelKey}");
            // The service check comes after the key check, so a blank key is reported first even
            // when no service exists.
            if (_commService == null)
            {
                Logger?.Error("串口通道操作失败：通讯服务未启动", null);
                return Failure("串口未动作：通讯服务未启动，报文未发出。");
            }

            try
            {
                // The comparison is exact and case-sensitive. Any other Mode, including "open" or
                // an empty string, disconnects the channel.
                if (Mode == "Open")
                {
                    await _commService.ConnectAsync(ChannelKey, ct);
                }
                else
                {
                    await _commService.DisconnectAsync(ChannelKey, ct);
                }

                return Success();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that the caller sees the run as cancelled. Every
                // other exception from the service is logged and returned as a Failure carrying
                // its message.
                throw;
            }
            catch (Exception ex)
            {
                Logger?.Error("串口操作失败: " + ex.Message, null);
                return Failure(ex.Message);
            }
        }
    }
}
