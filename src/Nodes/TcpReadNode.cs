/*
 * Receives one or more values from a TCP channel and stores each in its item's target. Each read
 * item, in list order, is read by the comm node service on the thread pool in a race against a
 * TimeoutMs delay. The received data is converted by CommNodePayloadHelper and written out through
 * CommReadTargetWriter. The result is the lone value for one item, or the list of all values.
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
    [FlowNode("TcpRead", FlowNodeGroup.Communication, "TCP接收", Icon = "Receive", IconAsset = "ImgInput.png")]
    public class TcpReadNode : FlowNodeBase
    {
        [Param(Label = "通道 Key", Kind = ParamKind.Choice, OptionsProvider = "CommChannel", Group = "连接", Order = 0, Description = "从通讯配置界面选择的稳定通道 Key")]
        public string ChannelKey { get; set; } = string.Empty;

        [Param(Label = "读取项", Group = "数据", Order = 1, Description = "批量读取项列表")]
        public List<CommReadBindingItem> ReadItems { get; set; } = new();
        [Param(Label = "超时", Group = "时间", Order = 2), ParamRange(0, 3_600_000, Step = 100, Unit = "ms")]
        public int TimeoutMs { get; set; } = 5000;

        /// <summary>
        /// This is combined with each item's own LoopWait by logical OR. Turning it on makes every
        /// item loop-wait, while leaving it off lets each item decide.
        /// </summary>
        [Param(Label = "循环等待", Group = "模式", Order = 3, Description = "是否循环等待直到收到数据")]
        public bool LoopWait { get; set; } = false;

        private readonly ICommNodeService? _commNodeService;
        private readonly IVariableService? _variableService;
        public TcpReadNode(ILogService? logger = null, ICommNodeService? commNodeService = null, IVariableService? variableService = null) : base(logger)
        {
            Name = "TCP接收";
            _commNodeService = commNodeService;
            _variableService = variableService;
        }

        public override async Task<FlowNodeResult> ExecuteAsync(SDM.Flow.Abstractions.IFlowContext context, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ChannelKey))
            {
                return Failure("TCP通道不能为空");
            }

            // Items are not filtered by address, so any non-empty list goes ahead, blank addresses
            // included.
            if (ReadItems.Count == 0)
            {
                return Failure("TCP读取项不能为空");
            }

            Logger?.Debug($"TCP接收等待: {ChannelKey}");
            if (_commNodeService == null)
            {
                Logger?.Error("TCP接收失败：通讯服务未启动", null);
                return Failure("TCP接收未执行：通讯服务未启动，报文未发出。");
            }

            try
            {
                var results = new List<object?>();
                foreach (var item in ReadItems)
                {
                    // Task.Run lets the WhenAny race below give up after TimeoutMs while Read is
                    // still running. The same TimeoutMs is also handed to Read.
                    var receiveTask = Task.Run(() => _commNodeService.Read(ChannelKey, new SDM.Flow.Abstractions.CommReadItemDef
                    {
                        Address = item.Address,
                        DataType = item.DataType,
                        Length = item.Length,
                        Encoding = item.Encoding,
                        IsHex = item.IsHex
                    }, item.StartDelimiter, item.EndDelimiter, item.LoopWait || LoopWait, TimeoutMs, ct), ct);
                    var timeoutTask = Task.Delay(TimeoutMs, ct);
                    var completedTask = await Task.WhenAny(receiveTask, timeoutTask);
                    // A timeout on one item fails the node at once. Values from earlier items stay
                    // written to their targets, and later items are not read.
                    if (completedTask == timeoutTask)
                    {
                        Logger?.Warn("TCP接收超时");
                        return Failure("TCP接收超时");
                    }

                    // Awaiting the already finished task yields the data or rethrows the exception
                    // Read raised, which the catch blocks below handle.
                    var data = await receiveTask;
                    var value = CommNodePayloadHelper.ConvertReadResult(item.DataType, item.Encoding, item.IsHex, data);
                    ApplyReadTargets(context, item, value);
                    results.Add(value);
                }
                Logger?.Debug($"TCP接收完成: {ChannelKey}, 数量={results.Count}");
                // For three items the result is a three-element list. For one item it is that
                // item's value alone, not a one-element list.
                return Success(results.Count == 1 ? results[0] : results);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.Error("TCP接收失败: " + ex.Message, null);
                return Failure(ex.Message);
            }
        }

        private void ApplyReadTargets(SDM.Flow.Abstractions.IFlowContext context, CommReadBindingItem item, object? value)
        {
            CommReadTargetWriter.Apply(context, _variableService, item.Address, item.Target, "TCP", string.Empty, value, "通讯");
        }
    }
}
