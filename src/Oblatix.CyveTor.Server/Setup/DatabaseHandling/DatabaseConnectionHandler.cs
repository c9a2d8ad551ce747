using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

/// <summary>
/// Connects setup to the database that the settings name, the first time a page needs it, and again after setup
/// chose another database.
/// </summary>
public class DatabaseConnectionHandler(ISetupDatabaseServiceProviderInitializer initializer, SettingsFileUpdater settingsFileUpdater,
    ILogger<DatabaseConnectionHandler> logger)
{
    /// <summary>
    /// Connects where setup is not connected yet; gives the page to go to where the database cannot be used, so that
    /// another can be chosen.
    /// </summary>
    public async Task<string?> ConnectOrGetNavigationUrlAsync(CancellationToken cancellationToken)
    {
        using var _ = await initializer.LockAsync(cancellationToken).ConfigureAwait(false);
        if (initializer.IsInitialized)
            return null;

        try
        {
            await initializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogError(e, "Setup cannot use the configured database");
            return Urls.DatabaseProviders();
        }
    }

    /// <summary>
    /// Makes the server use the database (settings <c>database.provider</c> and <c>database.connectionString</c>; no
    /// connection string: the provider's default) and connects setup to it.
    /// </summary>
    public async Task ChangeDatabaseAsync(string databaseProvider, string? connectionString, CancellationToken cancellationToken)
    {
        using var _ = await initializer.LockAsync(cancellationToken).ConfigureAwait(false);
        using (var updater = await settingsFileUpdater.GetUpdaterAsync(cancellationToken).ConfigureAwait(false))
        {
            updater.Update("database.provider", databaseProvider);
            updater.Update("database.connectionString", connectionString);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        await initializer.UninitializeAsync(cancellationToken).ConfigureAwait(false);
        await initializer.InitializeAsync(cancellationToken).ConfigureAwait(false);
    }
}
