using Oblatix.CyveTor.Server.Settings.Migrations;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Setup;

/// <summary>
/// Makes the database ready before the other services start: creates or upgrades it, configures every document
/// database, keeps the settings changed at run time in it, and stores the default settings of a new database.
/// </summary>
public class StorageConfigurationStartupService(
    DatabaseInitializationService databaseInitializationService,
    DocumentDatabaseConfigurator documentDatabaseConfigurator,
    DatabaseSettingsSource databaseSettingsSource,
    GlobalAppSettings appSettings,
    DefaultSettingsMigrationService defaultSettingsMigrationService) : IStartupService
{
    /// <summary>
    /// The database provider (<see cref="DatabaseProviderNames"/>) used where the settings name none.
    /// </summary>
    public static string DefaultProviderName { get; set; }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await databaseInitializationService.InitializeAsync(cancellationToken).ConfigureAwait(false);
        documentDatabaseConfigurator.EnsureConfigured();
        await databaseSettingsSource.RefreshAsync(cancellationToken).ConfigureAwait(false);
        appSettings.SetSourceUpdater(databaseSettingsSource);
        await defaultSettingsMigrationService.MigrateAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
