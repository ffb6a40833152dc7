/*
 * Writes a batch of values to one PLC channel as a flow step. ExecuteAsync checks the channel key
 * and keeps only the items with a non-blank address. For each remaining item, in list order, it
 * gets a raw value through CommNodePayloadHelper, converts it to the item's DataType with
 * ConvertValue and passes it to the PLC node service's Write. The method has no awaits and returns
 * its result through Task.FromResult.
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
    [FlowNode("PlcWrite", FlowNodeGroup.Communication, "PLC写入", Icon = "Send", IconAsset = "ImgSetVar.png")]
    public class PlcWriteNode : FlowNodeBase
    {
        [Param(Label = "通道", Kind = ParamKind.Choice, OptionsProvider = "CommChannel", Group = "标识", Order = 0)]
        public string ChannelKey { get; set; } = string.Empty;

        [Param(Label = "写入项", Group = "参数", Order = 1, Description = "批量写入项列表")]
        public List<PlcWriteBindingItem> WriteItems { get; set; } = new();

        private readonly IPlcNodeService? _plcNodeService;
        private readonly IVariableService? _variableService;

        public PlcWriteNode(ILogService? logger = null, IPlcNodeService? plcNodeService = null, IVariableService? variableService = null) : base(logger)
        {
            Name = "PLC写入";
            _plcNodeService = plcNodeService;
            _variableService = variableService;
        }

        public override Task<FlowNodeResult> ExecuteAsync(SDM.Flow.Abstractions.IFlowContext context, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(ChannelKey))
            {
                return Task.FromResult(Failure("PLC 通道不能为空"));
            }

            // Items with a blank address are skipped without any message. A list of three items
            // with one blank address writes two, and the node fails only when no item is left.
            var items = WriteItems.FindAll(item => !string.IsNullOrWhiteSpace(item.Address));
            if (items.Count == 0)
            {
                return Task.FromResult(Failure("PLC 写入项不能为空"));
            }

            Logger?.Debug($"PLC写入: {ChannelKey}, 数量={items.Count}");
            if (_plcNodeService == null)
            {
                Logger?.Error("PLC写入失败：PLC 通讯未启动", null);
                return Task.FromResult(Failure("PLC 未动作：PLC 通讯未启动，命令未下发。"));
            }

            try
            {
                // An exception on any item stops the loop and becomes a Failure result. Values
                // already written for earlier items stay written.
                foreach (var item in items)
                {
                    var rawValue = CommNodePayloadHelper.ResolveSendValue(context, item.Source, item.Address, _variableService, "PLC");
                    var value = ConvertValue(item.DataType, rawValue);
                    _plcNodeService.Write(ChannelKey, new SDM.Flow.Abstractions.PlcWriteItemDef
                    {
                        Address = item.Address,
                        DataType = item.DataType,
                        Length = item.Length
                    }, value);
                }

                return Task.FromResult(Success());
            }
            catch (Exception ex)
            {
                Logger?.Error("PLC写入失败: " + ex.Message, null);
                return Task.FromResult(Failure(ex.Message));
            }
        }

        /// <summary>
        /// Every input is handled through its string form under the invariant culture, and a failed
        /// parse gives zero rather than an error. For "Real", "3.5" gives 3.5f and "abc" gives 0f.
        /// "Int" and "DInt" both give a 32-bit int. A null value becomes an empty string, and a
        /// type name not listed gives an int 0.
        /// </summary>
        private static object ConvertValue(string dataType, object? rawValue)
        {
            var text = rawValue?.ToString() ?? string.Empty;
            return dataType switch
            {
                "Bool" => ParseBool(text),
                "Int" => int.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var intValue) ? intValue : 0,
                "DInt" => int.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dintValue) ? dintValue : 0,
                "Real" => float.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var floatValue) ? floatValue : 0f,
                "String" => text,
                _ => 0
            };
        }

        /// <summary>
        /// bool.TryParse matches true and false without regard to case. After that, any number
        /// other than zero counts as true, so "0.5" is true, "0" is false and "on" is false.
        /// </summary>
        private static bool ParseBool(string text)
        {
            if (bool.TryParse(text, out var value))
            {
                return value;
            }

            if (double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                return Math.Abs(number) > double.Epsilon;
            }

            return string.Equals(text, "1", StringComparison.OrdinalIgnoreCase);
        }
    }
}
