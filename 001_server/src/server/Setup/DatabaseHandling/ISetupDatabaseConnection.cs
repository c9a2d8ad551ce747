/*
 * Declares a disposable setup connection that checks whether a database or user exists, creates
 * either, and sets a database's owner, each step async and cancellable.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public interface ISetupDatabaseConnection : IDisposable
{
    Task<bool> DatabaseExistsAsync(string databaseName, CancellationToken cancellationToken = default);

    Task CreateDatabaseAsync(string databaseName, CancellationToken cancellationToken = default);

    Task<bool> UserExistsAsync(string username, CancellationToken cancellationToken = default);

    Task CreateUserAsync(string username, string password, CancellationToken cancellationToken = default);

    Task SetDatabaseOwnerAsync(string databaseName, string username, CancellationToken cancellationToken = default);
}
