/*
 * Picks the database provider once, when the container is built, from the settings snapshot given
 * to the module. It registers that provider and the document database services as single
 * instances, so every resolve shares one provider and one set of services.
 */
using Autofac;
using Oblatix.CyveTor.Server.Setup;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.Database;

/// <summary>
/// The server's database, from the settings <c>database.provider</c> (<see cref="DatabaseProviderNames"/>; default
/// <see cref="StorageConfigurationStartupService.DefaultProviderName"/>) and <c>database.connectionString</c> (for
/// SQLite, by default the file CyraRel.db in the data folder), and the document database on it.
/// </summary>
public class DatabaseModule(IGlobalAppSettingsSnapshot snapshot) : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        var providerName = snapshot.Get<string>("database.provider") ?? StorageConfigurationStartupService.DefaultProviderName;
        var connectionString = snapshot.Get<string>("database.connectionString");
        // An unknown provider name stops the container from loading. SQLite falls back to a file
        // in the data folder, but PostgreSQL has no default connection string and throws without
        // one.
        DatabaseProvider databaseProvider = providerName switch
        {
            DatabaseProviderNames.Sqlite => new SqliteDatabaseProvider(connectionString ?? $"Data Source={Path.Combine(snapshot.DataDir(), "CyraRel.db")}"),
            DatabaseProviderNames.PostgreSql => new PostgreSqlDatabaseProvider(
                connectionString ?? throw new InvalidOperationException("The setting database.connectionString is needed for PostgreSQL.")),
            _ => throw new NotSupportedException($"The database provider '{providerName}' is not supported here.")
        };

        // The provider built above is handed out on every resolve; the container never builds
        // another.
        builder.RegisterInstance(databaseProvider);
        builder.RegisterType<DocumentDatabase>().SingleInstance();
        builder.RegisterType<DocumentDatabaseWithCachingFactory>().SingleInstance();
        builder.RegisterType<DocumentDatabaseConfigurator>().SingleInstance();
        builder.RegisterType<DatabaseUpgrades>().SingleInstance();
        builder.RegisterType<DatabaseInitializationService>().SingleInstance();
        // Registered both as itself and as IDocumentDatabase, so either type resolves to the same
        // single instance.
        builder.RegisterType<DatabaseSettingsSource>().AsSelf().As<IDocumentDatabase>().SingleInstance();
    }
}
