// Stand-in for the host's plug-in SDK: the registration attributes and extensions that the module uses.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;

namespace SDM.Plugin.SDK
{
    /// <summary>Marks an IModule that the host loads by itself.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }
}

namespace SDM.Plugin.SDK.Registration
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }

    public static class RegistrationExtensions
    {
        /// <summary>Makes TService resolve to the one TImpl singleton.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
            where TService : class
            where TImpl : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImpl>());

        /// <summary>Copies every registration into the container, lifetimes kept.</summary>
        public static void Populate(this IContainerExtension container, IServiceCollection services)
        {
            foreach (var descriptor in services)
                container.Services.Add(descriptor);
        }
    }
}
