namespace Oblatix.CyveTor.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every user, those marked as deleted too.
    /// </summary>
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Creates the user (UserId 0) or updates it; a stale copy is refused with a DBConcurrencyException.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the users in one transaction.
    /// </summary>
    Task UpdateBatchAsync(ServerUser[] users, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Keeps the user from being deleted until the result is disposed.
    /// </summary>
    Task<IDisposable> LockDeleteAsync(int userId, CancellationToken cancellationToken);
}
