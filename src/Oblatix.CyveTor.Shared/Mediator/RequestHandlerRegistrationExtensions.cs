using System.Reflection;
using Autofac;
using Oblatix.CyveTor.Shared.Ipc;

namespace Oblatix.CyveTor.Shared.Mediator;

public static class RequestHandlerRegistrationExtensions
{
    /// <summary>
    /// Registers every request handler of the assemblies (one per request scope) and the cache of their request types.
    /// </summary>
    public static ContainerBuilder RegisterRequestHandlers(this ContainerBuilder builder, params Assembly[] assemblies)
    {
        builder.RegisterAssemblyTypes(assemblies).AsClosedTypesOf(typeof(IRequestHandler<,>)).InstancePerLifetimeScope();
        builder.RegisterInstance(new RequestTypeCache(assemblies));
        return builder;
    }
}
