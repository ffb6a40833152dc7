// Stand-ins for the host program's own parts: its container, console log, variable system, flow
// context and plug-in loader. They do the host's part so that the module's nodes can run.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using SDM.Plugin.SDK;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace SDM.Host
{
    /// <summary>The host's container on Microsoft.Extensions.DependencyInjection; built on the first Resolve.</summary>
    public sealed class ServiceCollectionContainer : IContainerExtension
    {
        private ServiceProvider? _provider;

        public IServiceCollection Services { get; } = new ServiceCollection();

        public object Resolve(Type type) => (_provider ??= Services.BuildServiceProvider()).GetRequiredService(type);
    }

    /// <summary>Writes log lines to the console's error stream, apart from a flow's output.</summary>
    public sealed class ConsoleLogService : ILogService
    {
        public void Debug(string message) => Console.Error.WriteLine("[调试] " + message);

        public void Warn(string message) => Console.Error.WriteLine("[警告] " + message);

        public void Error(string message, Exception? exception = null)
            => Console.Error.WriteLine("[错误] " + message + (exception == null ? string.Empty : " " + exception.Message));
    }

    /// <summary>Global variables held in memory, each with path, display name, value and access.</summary>
    public sealed class InMemoryVariableService : IVariableService
    {
        private readonly Dictionary<string, VariableDef> _defs = new();
        private readonly Dictionary<string, object?> _values = new();

        public void Define(string path, string displayName, object? value, VarAccess access = VarAccess.ReadWrite)
        {
            _defs[path] = new VariableDef(path, displayName, access);
            _values[path] = value;
        }

        public VariableSnapshot? Get(string path)
            => _values.TryGetValue(path, out var value) ? new VariableSnapshot(path, value) : null;

        public IEnumerable<VariableSnapshot> GetAll() => _values.Select(pair => new VariableSnapshot(pair.Key, pair.Value));

        public VariableDef? GetDef(string path) => _defs.GetValueOrDefault(path);

        public void Set(string path, object? value, WriteOrigin origin)
        {
            if (!_defs.ContainsKey(path))
                throw new KeyNotFoundException("全局变量不存在: " + path);
            _values[path] = value;
        }
    }

    public sealed class FlowContext : IFlowContext
    {
        public Dictionary<string, object?> Variables { get; } = new();

        public object? GetVariable(string name) => Variables.GetValueOrDefault(name);

        public void SetVariable(string name, object? value) => Variables[name] = value;
    }

    /// <summary>
    /// The host's plug-in loader: registers the console log, the variable system, the comm core and
    /// the PLC service, loads each [AutoRegister] IModule of the plug-in assemblies (RegisterTypes,
    /// then OnInitialized) and creates nodes by their [FlowNode] id, run on one flow context.
    /// </summary>
    public sealed class FlowHost
    {
        private readonly Type[] _pluginTypes;

        public FlowHost(IReadOnlyList<CommChannelDefinition> channels, params Assembly[] plugins)
        {
            _pluginTypes = plugins.SelectMany(assembly => assembly.GetTypes()).ToArray();
            Container.Services
                .AddSingleton<ILogService>(new ConsoleLogService())
                .AddSingleton<IVariableService>(Variables)
                .AddSingleton<ICommService>(new CommService(channels))
                .AddSingleton<IPlcNodeService>(new PlcService(channels));

            var modules = _pluginTypes
                .Where(type => type.IsDefined(typeof(AutoRegisterAttribute)) && typeof(IModule).IsAssignableFrom(type))
                .Select(type => (IModule)Activator.CreateInstance(type)!)
                .ToList();
            modules.ForEach(module => module.RegisterTypes(Container));
            modules.ForEach(module => module.OnInitialized(Container));
        }

        public ServiceCollectionContainer Container { get; } = new();

        public InMemoryVariableService Variables { get; } = new();

        public FlowContext Context { get; } = new();

        public T Resolve<T>() => (T)Container.Resolve(typeof(T));

        public FlowNodeBase CreateNode(string id)
        {
            var type = _pluginTypes.FirstOrDefault(t => t.GetCustomAttribute<FlowNodeAttribute>()?.Id == id)
                ?? throw new KeyNotFoundException("未知节点: " + id);
            return (FlowNodeBase)Container.Resolve(type);
        }

        public Task<FlowNodeResult> RunAsync(FlowNodeBase node, CancellationToken ct = default) => node.ExecuteAsync(Context, ct);
    }
}
