/*
 * Resolves external user sources into stored server users, creating missing ones and applying the
 * license cap on active users. GetOrCreateUserAsync holds a lock keyed on user type and key across
 * its lookup and save. It then creates the user (archived if the cap is reached), refreshes a
 * changed username, or returns the record unchanged. GetOrCreateUsersAsync calls it once per
 * source, in order, and LockUserAsync applies a decoded lock secret to an existing stored user.
 */
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();

        // The lock is held until the method returns, so the lookup and any save for one
        // type-and-key pair run under it together.
        using var readLock = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var existingUsers = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if more than one stored record matches the type and key.
        var user = existingUsers.SingleOrDefault();
        if (user == null)
        {
            // Only a source whose runtime type is exactly CyveTorUser throws here; derived types
            // fall through to creation.
            if (userSource.GetType() == typeof(CyveTorUser))
            {
                throw new UserNotFoundException();
            }

            using var __ = Profiler.Task("CreateUser");
            var newUserDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", newUserDetails?.Name ?? "", newUserDetails?.Email);
            // The new user is not saved yet, so it is not counted: with a limit of 5 and 4 active
            // users, 4 < 5 keeps it active, while with 5 it is archived.
            if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
            {
                user = user.Archive();
            }

            user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            return new GetOrCreateUserResult(user, existingUserFound: false);
        }
        else if (user.Username != (userSource.Username ?? ""))
        {
            user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey), cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(user, existingUserFound: true);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();

        var resultUsers = new List<ServerUser>();

        // An exception on any source propagates and drops the users gathered so far.
        foreach (var userSource in userSources)
        {
            var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            resultUsers.Add(result.ServerUser);
        }

        return resultUsers.ToArray();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.Read();
        var existingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken).ConfigureAwait(false);
        // Without a license the limit falls back to 1, so only a user created while no active
        // users exist stays active.
        return existingUsers.Length < (license?.Limits.MaxNormalUsers ?? 1);
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();

        // Any other IUserSource type fails this cast with InvalidCastException.
        var userToLock = (CyveTorUser) user;
        if (string.IsNullOrEmpty(userToLock.LockSecret))
        {
            throw new ArgumentException("LockUser arguments are missing.");
        }

        var existingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userToLock.UserType, userToLock.UserKey), cancellationToken).ConfigureAwait(false);
        var existingUser = existingUsers.SingleOrDefault();
        if (existingUser == null)
        {
            // Unlike GetOrCreateUserAsync, an unknown user yields null instead of an exception.
            return null;
        }

        var lockedUser = existingUser.Lock(userToLock.LockSecret.DecodeTowords());
        return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
    }
}
