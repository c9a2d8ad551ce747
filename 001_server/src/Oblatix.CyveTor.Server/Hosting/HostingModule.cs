/*
 * Registers the hosting services with Autofac. The web host, the state accessors and the starting
 * host are single shared instances, while IWebRequest gets one instance per lifetime scope, so
 * each scope takes its own request snapshot.
 */
using Autofac;
using Oblatix.CyveTor.Server.Hosting.ServerStarting;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.DatabaseInitialization;

namespace Oblatix.CyveTor.Server.Hosting
{
    public class HostingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<StartupServicesStateAccessor>().SingleInstance();
            builder.RegisterType<DatabaseUpdateStateAccessor>().AsSelf().As<IDatabaseUpdateNotifier>().SingleInstance();
            builder.RegisterType<ServerStartingHost>().SingleInstance();
            builder.RegisterType<AspNetWebListenerWebHost>().As<IWebHost>().SingleInstance();
            builder.RegisterType<AspNetWebRequest>().As<IWebRequest>().InstancePerLifetimeScope();
        }
    }
}
