using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Setup.DatabaseHandling;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Runtime;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Builds, for setup, the server's own services on the database that the settings name (the server's root container,
/// nothing started), with the setup operations (<see cref="ISetupDatabaseProvider"/>) of the given or configured
/// database provider where it is a database server.
/// </summary>
public class DatabaseServiceProviderFactory(GlobalAppSettings appSettings, ServerStartupArguments startupArguments,
    ServerRuntimeContext runtimeContext)
{
    public Task<AutofacServiceProvider> CreateAsync(string? databaseProvider = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var serviceProvider = (AutofacServiceProvider)AutofacConfiguratorFactory.Create(appSettings, startupArguments, runtimeContext).Configure();
        // The server's services encrypt with the data folder's key, which the server's web host reads at its start.
        EncrpytionHelperInitializer.InitializeKey();
        EncrpytionHelperInitializer.InitializeIv();
        if ((databaseProvider ?? appSettings.GetSnapshot().Get<string>("database.provider")) == DatabaseProviderNames.PostgreSql)
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<PostgreSqlSetupDatabaseProvider>().As<ISetupDatabaseProvider>().SingleInstance();
            ((UpdatableContainer)serviceProvider.GetRequiredService<IContainer>()).Update(builder);
        }

        return Task.FromResult(serviceProvider);
    }
}
