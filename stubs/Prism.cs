// Stand-in for Prism's container and module interfaces (no Prism package is served here):
// only the members that the module and the host call.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        /// <summary>Registrations, read by the container when it first resolves.</summary>
        IServiceCollection Services { get; }
    }

    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
        void OnInitialized(IContainerProvider containerProvider);
    }
}
