/*
 * Extends the setup provider with an async lock returning an IDisposable, plus initialize and
 * uninitialize steps, all cancellable.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;

public interface ISetupDatabaseServiceProviderInitializer : ISetupDatabaseServiceProvider, IServiceProvider
{
    Task<IDisposable> LockAsync(CancellationToken cancellationToken = default);
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task UninitializeAsync(CancellationToken cancellationToken = default);
}
