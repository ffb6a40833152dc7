// The host's part: loads the comm node module, fills the channel list, runs a flow file's nodes in
// order on one flow context and prints each node's result, then the flow and global variables.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Plugin.FlowNodes.Comm;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Host;
using SDM.Variable.Models;

namespace CommFlowExample;

public static class Program
{
    /// <summary>
    /// Main and Configure share these options, so the converter also applies to ParamValue
    /// properties nested inside node parameters, and property names in the file match in any case.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new ParamValueConverter() }
    };

    public static async Task<int> Main(string[] args)
    {
        // Exit codes: 2 for wrong usage, 1 for a read or setup error or any failed node, 0 when
        // every node succeeded.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("用法: dotnet run --project example -- FLOW.json");
            return 2;
        }

        try
        {
            // A file whose whole content is the JSON literal null deserializes to null and becomes
            // a JsonException, which the catch below reports.
            var flow = JsonSerializer.Deserialize<FlowFile>(File.ReadAllText(args[0]), Options) ?? throw new JsonException("流程文件为空");
            var host = new FlowHost(flow.Channels, typeof(CommNodesModule).Assembly);
            foreach (var variable in flow.Variables)
                host.Variables.Define(variable.Path, variable.DisplayName, Literal(variable.Value), variable.ReadOnly ? VarAccess.ReadOnly : VarAccess.ReadWrite);

            // ToList forces every node to be created and configured before any runs, so an unknown
            // node id or parameter stops the program before the channel list is printed.
            var nodes = flow.Nodes.Select(entry => (entry.Id, Node: Configure(host.CreateNode(entry.Id), entry.Params))).ToList();
            Console.WriteLine("通道:");
            foreach (var channel in host.Resolve<ICommNodeService>().GetChannels())
                Console.WriteLine($"  {channel.ChannelKey} {channel.Name} {channel.Protocol}");

            var failed = false;
            // Nodes run one at a time in file order on the host's single context; a failed node
            // does not stop later ones, it only sets failed.
            foreach (var (id, node) in nodes)
            {
                var result = await host.RunAsync(node);
                failed |= !result.IsSuccess;
                // TrimEnd drops the trailing space when the output formats to an empty string, so
                // a null output prints as "id: ok".
                Console.WriteLine((result.IsSuccess ? $"{id}: ok {Format(result.Output)}" : $"{id}: failed {result.Message}").TrimEnd());
            }

            Console.WriteLine("流程变量:");
            foreach (var (name, value) in host.Context.Variables)
                Console.WriteLine($"  {name} = {Format(value)}");
            Console.WriteLine("全局变量:");
            foreach (var variable in host.Variables.GetAll())
                Console.WriteLine($"  {variable.Path} = {Format(variable.Value)}");
            return failed ? 1 : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException)
        {
            // Only these exception types are reported here; any other exception, such as one
            // thrown inside a node, is not caught.
            Console.Error.WriteLine("错误: " + ex.Message);
            return 1;
        }
    }

    /// <summary>Sets the node's [Param] properties from the flow file.</summary>
    private static FlowNodeBase Configure(FlowNodeBase node, Dictionary<string, JsonElement> parameters)
    {
        // Each entry must match a [Param] property by name, ignoring case, or a
        // KeyNotFoundException ends the run; properties the file leaves out keep their defaults.
        foreach (var (name, value) in parameters)
        {
            var property = node.GetType().GetProperties()
                .FirstOrDefault(p => p.IsDefined(typeof(ParamAttribute)) && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"未知参数: {name}");
            // The JSON is converted to the property's own type only here, so a value of the wrong
            // shape throws a JsonException.
            property.SetValue(node, value.Deserialize(property.PropertyType, Options));
        }
        return node;
    }

    /// <summary>
    /// Numbers that fit a long stay integers and others become double: 5 gives 5L, 2.5 gives 2.5.
    /// Objects and arrays are kept as their raw JSON text.
    /// </summary>
    private static object? Literal(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt64(out var integer) ? integer : value.GetDouble(),
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => value.GetRawText()
    };

    /// <summary>
    /// Strings are matched before IEnumerable because a string would otherwise print as a list of
    /// its characters. Lists format recursively, so a byte array prints as "[1, 2]".
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => "",
        string text => text,
        System.Collections.IEnumerable list => "[" + string.Join(", ", list.Cast<object?>().Select(Format)) + "]",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
    };

    /// <summary>A ParamValue is a literal (string, number, bool) or a resource {ResourceId, Path}.</summary>
    private sealed class ParamValueConverter : JsonConverter<ParamValue>
    {
        public override ParamValue Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var element = JsonElement.ParseValue(ref reader);
            // Any JSON object is read as a ResourceValue; any other value is wrapped as a literal.
            // The converter is bound to ParamValue alone, so deserializing ResourceValue with the
            // same options does not call it again.
            return element.ValueKind == JsonValueKind.Object
                ? element.Deserialize<ResourceValue>(options)!
                : new LiteralValue { Value = Literal(element) };
        }

        public override void Write(Utf8JsonWriter writer, ParamValue value, JsonSerializerOptions options)
            => throw new NotSupportedException();
    }

    private sealed class FlowFile
    {
        public List<CommChannelDefinition> Channels { get; set; } = new();
        public List<VariableEntry> Variables { get; set; } = new();
        public List<NodeEntry> Nodes { get; set; } = new();
    }

    private sealed class VariableEntry
    {
        public string Path { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Kept as a JsonElement for Literal to convert; an absent Value has kind Undefined and
        /// becomes null.
        /// </summary>
        public JsonElement Value { get; set; }
        public bool ReadOnly { get; set; }
    }

    private sealed class NodeEntry
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Values stay as JsonElement until Configure knows each property's type.
        /// </summary>
        public Dictionary<string, JsonElement> Params { get; set; } = new();
    }
}
