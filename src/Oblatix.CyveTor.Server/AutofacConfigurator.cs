using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Database.Locking;
using Oblatix.CyveTor.Server.Hosting;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server;

/// <summary>
/// Builds the server's root container: settings, start-up arguments, runtime context, logging, the modules of the
/// built areas and the startup services in the order they start.
/// </summary>
public class AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments,
    ServerRuntimeContext runtimeContext)
{
    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddFileLogger(ApplicationLog.Writer!))).As<ILoggerFactory>();
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();

        builder.RegisterInstance(appSettings).ExternallyOwned();
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterInstance(startupArguments).ExternallyOwned();
        builder.RegisterInstance(runtimeContext).AsSelf().As<RuntimeContext>().ExternallyOwned();
        builder.RegisterInstance(TimeProvider.System).ExternallyOwned();
        builder.Register(c => new WebHostConfiguration(c.Resolve<GlobalAppSettings>().GetSnapshot())).SingleInstance();
        builder.RegisterType<GlobalSettingsScopesAccessor>().As<ISettingsScopesAccessor>().SingleInstance();

        // TEMPORARY until the users area brings in EffectiveAuthenticationTypeStartupService: the configured type,
        // else the type that a new installation resolves to.
        var effectiveAuthenticationType = new EffectiveAuthenticationType();
        effectiveAuthenticationType.Set(appSettings.GetSnapshot().Get<string>("web.authentication.type") ?? "MultiMethod");
        builder.RegisterInstance(effectiveAuthenticationType).AsSelf().As<IEffectiveAuthenticationTypeReader>();

        builder.RegisterModule<HostingModule>();
        builder.RegisterModule(new DatabaseModule(appSettings.GetSnapshot()));
        builder.RegisterModule<DatabaseLockingModule>();

        // The startup services, in the order they start.
        builder.RegisterType<StartupServiceController>().SingleInstance();
        builder.RegisterType<StorageConfigurationStartupService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<ServerDatabaseInitializationService>().As<IStartupService>().SingleInstance();
        builder.RegisterType<WebHostStartupService>().As<IStartupService>().SingleInstance();

        return new AutofacServiceProvider(UpdatableContainer.Build(builder));
    }
}
