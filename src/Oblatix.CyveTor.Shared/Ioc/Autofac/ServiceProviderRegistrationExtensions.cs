using System.Reflection;
using Autofac;
using Autofac.Builder;

namespace Oblatix.CyveTor.Shared.Ioc.Autofac;

public static class ServiceProviderRegistrationExtensions
{
    /// <summary>
    /// Registers each class of the assemblies that provides TService and carries a <see cref="ServiceProviderAttribute"/>,
    /// keyed by the attribute's key.
    /// </summary>
    public static ContainerBuilder RegisterServiceProviders<TService>(this ContainerBuilder builder,
        Action<IRegistrationBuilder<object, ConcreteReflectionActivatorData, SingleRegistrationStyle>> configure, params Assembly[] assemblies)
        where TService : notnull
    {
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(TService).IsAssignableFrom(t)))
        {
            if (type.GetCustomAttribute<ServiceProviderAttribute>() is { } attribute)
            {
                configure(builder.RegisterType(type).Keyed<TService>(attribute.Key));
            }
        }

        return builder;
    }

    /// <summary>
    /// Registers a function that gives the provider of TService for a key, or null where there is none.
    /// </summary>
    public static IRegistrationBuilder<Func<TKey, TService?>, SimpleActivatorData, SingleRegistrationStyle> RegisterServiceProviderFactory<TKey, TService>(
        this ContainerBuilder builder) where TKey : notnull where TService : class
    {
        return builder.Register<Func<TKey, TService?>>(c =>
        {
            var context = c.Resolve<IComponentContext>();
            return key => context.ResolveOptionalKeyed<TService>(key);
        });
    }
}
