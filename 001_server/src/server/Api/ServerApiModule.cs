/*
 * Registers the four controller helpers with Autofac so that each is created once per lifetime
 * scope and shared by everything resolved within that scope.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Controllers.Api;

public class ServerApiModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ClientStateControllerHelper>().InstancePerLifetimeScope();
        builder.RegisterType<TagCombinationListControllerHelper>().InstancePerLifetimeScope();
        builder.RegisterType<TimelineControllerHelper>().InstancePerLifetimeScope();
        builder.RegisterType<TimelinesControllerHelper>().InstancePerLifetimeScope();
    }
}
