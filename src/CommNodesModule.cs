/*
 * Registers the communication flow nodes and the node service with the Prism container. It first
 * describes them all in a Microsoft.Extensions.DependencyInjection ServiceCollection and then
 * copies that collection into the container in one step. Initialization adds nothing further.
 */
using Prism.Ioc;
using Prism.Modularity;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using Microsoft.Extensions.DependencyInjection;
using Plugin.FlowNodes.Comm.Nodes;
using Plugin.FlowNodes.Comm.Services;
using SDM.Flow.Abstractions;

namespace Plugin.FlowNodes.Comm
{
    /// <summary>
    /// 通讯节点模块：提供 TCP、串口、Modbus 与 PLC 通讯节点
    /// 注册通讯节点和高层服务，让 Flow 插件可以使用通讯功能
    /// </summary>
    [AutoRegister]
    public class CommNodesModule : IModule
    {
        /// <summary>
        /// The cast to IContainerExtension at the end requires the registry passed in to also
        /// implement that interface. If it does not, an InvalidCastException stops registration,
        /// and none of the types listed here reach the container, because the collection is local
        /// to this method.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 注册工厂使用的 IServiceCollection
            var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
            
            // 注册所有节点（Transient，每次创建新实例）
            services.AddTransient<TcpReadNode>();
            services.AddTransient<TcpLinkNode>();
            services.AddTransient<SerialReadNode>();
            services.AddTransient<SerialSendNode>();
            services.AddTransient<SerialLinkNode>();
            services.AddTransient<PlcConnectNode>();
            services.AddTransient<PlcReadNode>();
            services.AddTransient<ModbusTcpLinkNode>();
            services.AddTransient<ModbusRtuLinkNode>();
            services.AddTransient<ModbusReadNode>();
            services.AddTransient<ModbusWriteNode>();
            services.AddTransient<TcpSendNode>();
            services.AddTransient<PlcWriteNode>();

            // 注册通讯服务
            services.AddSingleton<CommNodeService>();
            // Must follow the concrete singleton registration above, since the interface entry is
            // declared as an alias of CommNodeService.
            services.AddSingletonAlias<ICommNodeService, CommNodeService>();
            
            // 使用注册器注册所有服务
            ((IContainerExtension)containerRegistry).Populate(services);
        }

        /// <summary>
        /// Intentionally empty; all setup happens in RegisterTypes.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
    }
}
