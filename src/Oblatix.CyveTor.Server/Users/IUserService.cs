/*
 * Declares the operations on server users. They cover a license-limit check, and creating or
 * finding users from IUserSource values, one at a time or in batches. They also cover per-user
 * permission checks against a current user, password reset and unlocking, email, primary team and
 * deletion changes, and bulk cleanup.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Managing the server's users (implemented by <see cref="UserService"/>).
/// </summary>
public interface IUserService
{
    bool CanEditUsers { get; }

    Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The result maps each given user's id to the operations the current user may perform on that
    /// user.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks about one operation on one user instead of the full set.
    /// </summary>
    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The primary team id may be null, and the returned user may be null.
    /// </summary>
    Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every argument after the username is optional and defaults to null.
    /// </summary>
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

    Task<ServerUser?> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken);

    Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

    Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);

    /// <summary>
    /// The three password methods take a CyveTorUser rather than an IUserSource.
    /// </summary>
    Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    Task<ServerUser?> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken);

    Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);

    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);

    /// <summary>
    /// These two methods take no user: each acts on all matching records.
    /// </summary>
    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken);

    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);
}
