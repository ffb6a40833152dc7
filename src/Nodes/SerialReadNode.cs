/*
 * Receives one or more values from a serial channel and stores each in its item's target. For each
 * read item, in list order, ExecuteAsync starts the comm node service's Read on the thread pool
 * and races it against a TimeoutMs delay. It converts the received data with CommNodePayloadHelper
 * and writes the value through CommReadTargetWriter. The node returns the single value when there
 * is one item, or the list of all values otherwise.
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
    [FlowNode("SerialRead", FlowNodeGroup.Communication, "COM接收", Icon = "Receive", IconAsset = "ImgInput.png")]
    public class SerialReadNode : FlowNodeBase
    {
        [Param(Label = "通道 Key", Kind = ParamKind.Choice, OptionsProvider = "CommChannel", Group = "连接", Order = 0, Description = "从通讯配置界面选择的稳定通道 Key")]
        public string ChannelKey { get; set; } = string.Empty;

        [Param(Label = "读取项", Group = "数据", Order = 1, Description = "批量读取项列表")]
        public List<CommReadBindingItem> ReadItems { get; set; } = new();
        [Param(Label = "超时", Group = "时间", Order = 2), ParamRange(0, 3_600_000, Step = 100, Unit = "ms")]
        public int TimeoutMs { get; set; } = 5000;

        private readonly ICommNodeService? _commNodeService;
        private readonly IVariableService? _variableService;
        public SerialReadNode(ILogService? logger = null, ICommNodeService? commNodeService = null, IVariableService? variableService = null) : base(logger)
        {
            Name = "COM接收";
            _commNodeService = commNodeService;
            _variableService = variableService;
        }

        public override async Task<FlowNodeResult> ExecuteAsync(SDM.Flow.Abstractions.IFlowContext context, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ChannelKey))
            {
                return Failure("串口通道不能为空");
            }

            // Items are not filtered here, unlike in the send nodes, so an item with a blank
            // address is still read.
            if (ReadItems.Count == 0)
            {
                return Failure("串口读取项不能为空");
            }

            Logger?.Debug($"串口接收等待: {ChannelKey}");
            if (_commNodeService == null)
            {
                Logger?.Error("串口接收失败：通讯服务未启动", null);
                return Failure("串口接收未执行：通讯服务未启动，报文未发出。");
            }

            try
            {
                var results = new List<object?>();
                foreach (var item in ReadItems)
                {
                    // Task.Run starts Read on the thread pool so that the WhenAny race below can
                    // end after TimeoutMs even if Read has not returned. TimeoutMs is also passed
                    // to Read itself.
                    var receiveTask = Task.Run(() => _commNodeService.Read(ChannelKey, new SDM.Flow.Abstractions.CommReadItemDef
                    {
                        Address = item.Address,
                        DataType = item.DataType,
                        Length = item.Length,
                        Encoding = item.Encoding,
                        IsHex = item.IsHex
                    }, item.StartDelimiter, item.EndDelimiter, item.LoopWait, TimeoutMs, ct), ct);
                    var timeoutTask = Task.Delay(TimeoutMs, ct);
                    var completedTask = await Task.WhenAny(receiveTask, timeoutTask);
                    // A timeout on any item ends the whole node with a failure. The targets of
                    // items read before it have already been written and stay written.
                    if (completedTask == timeoutTask)
                    {
                        Logger?.Warn("串口接收超时");
                        return Failure("串口接收超时");
                    }

                    // Awaiting the finished task again yields the data or rethrows whatever Read
                    // threw. The catch blocks below turn that into a rethrow for cancellation or
                    // into a Failure.
                    var data = await receiveTask;
                    var value = CommNodePayloadHelper.ConvertReadResult(item.DataType, item.Encoding, item.IsHex, data);
                    ApplyReadTargets(context, item, value);
                    results.Add(value);
                }
                Logger?.Debug($"串口接收完成: {ChannelKey}, 数量={results.Count}");
                // With two items the result is a list such as [value1, value2]. With one item it
                // is just value1, not a one-element list.
                return Success(results.Count == 1 ? results[0] : results);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger?.Error("串口接收失败: " + ex.Message, null);
                return Failure(ex.Message);
            }
        }

        private void ApplyReadTargets(SDM.Flow.Abstractions.IFlowContext context, CommReadBindingItem item, object? value)
        {
            CommReadTargetWriter.Apply(context, _variableService, item.Address, item.Target, "串口", string.Empty, value, "通讯");
        }
    }
}
