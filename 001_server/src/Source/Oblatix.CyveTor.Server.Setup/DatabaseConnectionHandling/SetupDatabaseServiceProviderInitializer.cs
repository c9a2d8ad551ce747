/*
 * Builds the database-backed service provider for setup and exposes it as an IServiceProvider once
 * it is ready. InitializeAsync creates the provider, initializes the database, configures the
 * document store, loads settings from the database and runs the default-settings migration. The
 * provider is published only after every step succeeds, so IsInitialized and GetService reflect a
 * fully prepared state. UninitializeAsync reverses the database initialization and clears the
 * provider. Both run under a private lock. A separate public lock is handed to callers through
 * LockAsync and is not taken by either method.
 */
using System;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Settings.Migrations;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DatabaseInitialization;
using Oblatix.CyveTor.Shared.DocumentDb;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

public class SetupDatabaseServiceProviderInitializer : ISetupDatabaseServiceProviderInitializer
{
    private readonly DatabaseServiceProviderFactory _databaseServiceProviderFactory;
    /// <summary>
    /// Null until InitializeAsync completes every step; IsInitialized is derived from it.
    /// </summary>
    private IServiceProvider? _serviceProvider;

    public bool IsInitialized => _serviceProvider != null;
    
    public SetupDatabaseServiceProviderInitializer(DatabaseServiceProviderFactory databaseServiceProviderFactory)
    {
        _databaseServiceProviderFactory = databaseServiceProviderFactory;
    }

    public object? GetService(Type serviceType)
    {
        // Resolving any service before initialization, or after UninitializeAsync, throws instead
        // of returning null.
        return (_serviceProvider ?? throw new InvalidOperationException("Database service provider not initialized"))
            .GetService(serviceType);
    }

    private readonly AsyncLock _publicAsyncLock = new();
    /// <summary>
    /// Serializes InitializeAsync and UninitializeAsync against each other; it is separate from the
    /// lock callers get through LockAsync.
    /// </summary>
    private readonly AsyncLock _privateAsyncLock = new();
    
    public Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
    {
        return _publicAsyncLock.LockAsync(cancellationToken);
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        using var _ = await _privateAsyncLock.LockAsync(cancellationToken).ConfigureAwait(false);

        // A second initialization without an intervening UninitializeAsync is rejected rather than
        // replacing the live provider.
        if (IsInitialized) throw new InvalidOperationException("Already initialized");
        var databaseServiceProvider = await _databaseServiceProviderFactory
            .CreateAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        try
        {
            // Resolved outside the inner try, so if it cannot be resolved only the outer catch
            // runs and the provider is disposed.
            var databaseInitializationService = databaseServiceProvider.GetRequiredService<DatabaseInitializationService>();
            try
            {
                await databaseInitializationService.InitializeAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                databaseServiceProvider.GetRequiredService<DocumentDatabaseConfigurator>().EnsureConfigured();
                var databaseSettingsSource = databaseServiceProvider.GetRequiredService<DatabaseSettingsSource>();
                // The settings are refreshed before they are attached as the source updater of
                // GlobalAppSettings, and the migration runs only after that.
                await databaseSettingsSource
                    .RefreshAsync(cancellationToken).ConfigureAwait(false);
                databaseServiceProvider.GetRequiredService<GlobalAppSettings>().SetSourceUpdater(databaseSettingsSource);
                await databaseServiceProvider.GetRequiredService<DefaultSettingsMigrationService>().MigrateAsync(cancellationToken).ConfigureAwait(false);
                // Assigned last, so a failure in any earlier step leaves the initializer
                // uninitialized.
                _serviceProvider = databaseServiceProvider;
            }
            catch
            {
                // Undoes the database initialization before rethrowing; the outer catch then
                // disposes the half-built provider.
                await databaseInitializationService.UninitializeAsync(cancellationToken).ConfigureAwait(false);
                throw;
            }
        }
        catch
        {
            databaseServiceProvider.Dispose();
            throw;
        }
    }

    public async Task UninitializeAsync(CancellationToken cancellationToken)
    {
        using var _ = await _privateAsyncLock.LockAsync(cancellationToken).ConfigureAwait(false);

        // Calling this when not initialized does nothing, so repeated calls are harmless.
        if (!IsInitialized) return;
        // Resolved through this instance's own GetService, which still sees the provider because
        // it is cleared only afterwards.
        var databaseInitializationService = this.GetRequiredService<DatabaseInitializationService>();
        await databaseInitializationService.UninitializeAsync(cancellationToken).ConfigureAwait(false);
        _serviceProvider = null;
    }
}
