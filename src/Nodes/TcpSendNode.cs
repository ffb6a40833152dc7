/*
 * Sends one or more values over a TCP channel as one flow step. ExecuteAsync takes the usable send
 * items from CommNodePayloadHelper. For each item, in order, it gets a raw value, builds the
 * payload and passes it to the comm node service's Write. The method has no awaits and returns its
 * result through Task.FromResult.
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
    [FlowNode("TcpSend", FlowNodeGroup.Communication, "TCP发送", Icon = "Send", IconAsset = "ImgSetVar.png")]
    public class TcpSendNode : FlowNodeBase
    {
        [Param(Label = "通道 Key", Kind = ParamKind.Choice, OptionsProvider = "CommChannel", Group = "连接", Order = 0, Description = "从通讯配置界面选择的稳定通道 Key")]
        public string ChannelKey { get; set; } = string.Empty;

        [Param(Label = "发送项", Group = "数据", Order = 1, Description = "批量发送项列表")]
        public List<CommWriteBindingItem> SendItems { get; set; } = new();

        /// <summary>
        /// Used for an item with no delimiter of its own.
        /// </summary>
        [Param(Label = "起始符", Group = "数据", Order = 2, Description = "报文起始分隔符")]
        public string StartDelimiter { get; set; } = string.Empty;

        /// <summary>
        /// This fills in for an item whose EndDelimiter is null or empty. An item delimiter made
        /// only of spaces still counts as the item's own and overrides it.
        /// </summary>
        [Param(Label = "结束符", Group = "数据", Order = 3, Description = "报文结束分隔符")]
        public string EndDelimiter { get; set; } = string.Empty;

        private readonly ICommNodeService? _commNodeService;
        private readonly IVariableService? _variableService;
        public TcpSendNode(ILogService? logger = null, ICommNodeService? commNodeService = null, IVariableService? variableService = null) : base(logger)
        {
            Name = "TCP发送";
            _commNodeService = commNodeService;
            _variableService = variableService;
        }

        public override Task<FlowNodeResult> ExecuteAsync(SDM.Flow.Abstractions.IFlowContext context, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ChannelKey))
            {
                return Task.FromResult(Failure("TCP通道不能为空"));
            }

            // The node fails only when no usable item remains, whether the list was empty or held
            // no item that CommNodePayloadHelper accepts.
            var items = CommNodePayloadHelper.UsableSendItems(SendItems);
            if (items.Count == 0)
            {
                return Task.FromResult(Failure("TCP发送项不能为空"));
            }

            Logger?.Debug($"TCP发送: {ChannelKey}, 数量={items.Count}");
            if (_commNodeService == null)
            {
                Logger?.Error("TCP发送失败：通讯服务未启动", null);
                return Task.FromResult(Failure("TCP发送未执行：通讯服务未启动，报文未发出。"));
            }

            try
            {
                foreach (var item in items)
                {
                    var rawValue = CommNodePayloadHelper.ResolveSendValue(context, item.Source, item.Address, _variableService, "TCP");
                    // The value is encoded first and then framed with the item's delimiters, else the
                    // node's, in the same encoding and hex setting.
                    var payload = CommNodePayloadHelper.ConvertValue(item.Encoding, item.IsHex, rawValue);
                    // The fallback is checked separately for each side, so an item may set only
                    // its start delimiter and still take the node's end delimiter. For example, an
                    // item start of "<" with no item end, and a node end of "\r", gives "<" and
                    // "\r".
                    payload = CommNodePayloadHelper.ApplyDelimiters(payload, string.IsNullOrEmpty(item.StartDelimiter) ? StartDelimiter : item.StartDelimiter,
                        string.IsNullOrEmpty(item.EndDelimiter) ? EndDelimiter : item.EndDelimiter, item.Encoding, item.IsHex);
                    _commNodeService.Write(ChannelKey, new SDM.Flow.Abstractions.CommWriteItemDef
                    {
                        Address = item.Address,
                        DataType = item.DataType,
                        Encoding = item.Encoding,
                        IsHex = item.IsHex
                    }, payload, ct);
                }

                return Task.FromResult(Success());
            }
            catch (OperationCanceledException)
            {
                // Because the method is not async, the rethrown cancellation leaves ExecuteAsync
                // as a direct exception rather than as a faulted task. Any other exception stops
                // the remaining items, leaves the earlier sends already made, and returns a
                // Failure.
                throw;
            }
            catch (Exception ex)
            {
                Logger?.Error("TCP发送失败: " + ex.Message, null);
                return Task.FromResult(Failure(ex.Message));
            }
        }
    }
}
