namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;

/// <summary>
/// Says who holds the database lock that a server takes while it creates or upgrades the database, so that servers
/// sharing a database do not upgrade it at once and a lock left by a server that is gone can be taken over.
/// </summary>
public interface IDatabaseLockProvider
{
    /// <summary>
    /// A lock value that names this server.
    /// </summary>
    string CreateLock();

    bool IsLockOwnedByMe(string value);

    Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);
}
