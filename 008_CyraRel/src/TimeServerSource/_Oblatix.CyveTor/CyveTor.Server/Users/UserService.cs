/*
 * Loads one user from _userDatabase, changes it through a method on that user, saves the result
 * and, except in SetMailErrorAsync, returns what the save gives back. Each method opens a profiler
 * scope that is disposed when the method ends. A missing user gives null from
 * ResetPasswordHardAsync and SetPrimaryTeamAsync, but an ArgumentException from SetMailErrorAsync
 * and UpdateUserAsync. SingleOrDefault throws if a query matches more than one user.
 */
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task();

        // All three secrets must be non-empty, and this is checked before the lookup, so
        // incomplete input never reaches the database.
        if (string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token) ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null)
            return null;

        // The password goes through _passwordHasher, while the token and cookie secret go through
        // SecretHasher, so ResetPasswordHard only receives hashed forms.
        var newHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token = SecretHasher.Hash(cyveTorUser.Token);
        var cookieSecret = SecretHasher.Hash(cyveTorUser.CookieSecret);

        var changedUser = user.ResetPasswordHard(newHash, token, cookieSecret);
        var savedUser = await _userDatabase.SaveAsync(changedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task();

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserIds([userId]), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null)
            throw new ArgumentException($"User with id {userId} could not be found.");

        // A mail error is only recorded while an outstanding secret exists: a LockSecret for
        // CyveTor users, or a password auth method with a PasswordResetSecret for MultiMethod
        // users; any other user type is rejected.
        if (user.UserType == UserType.CyveTor)
        {
            if (string.IsNullOrEmpty(user.LockSecret))
                throw new InvalidOperationException("Invalid user active status.");
        }
        else if (user.UserType == UserType.MultiMethod)
        {
            var authMethods = user.AuthMethods;
            if (authMethods == null ||
                !authMethods.Any(a => a.MethodType == "password" && a.PasswordResetSecret != null))
            {
                throw new InvalidOperationException("The user has no outstanding password link.");
            }
        }
        else
        {
            throw new InvalidOperationException("Invalid user type");
        }

        // SetMailError's result replaces the local user so that the saved value carries the error;
        // the save's result is not used.
        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task();

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserId(userId), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();
        if (user == null)
            return null;

        user = user.SetPrimaryTeamId(primaryTeamId);
        var savedUser = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    public async Task<ServerUser> UpdateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task();

        // Only a CyveTorUser is accepted; any other IUserSource, or null, fails the cast and
        // throws.
        var update = user as CyveTorUser;
        if (update == null)
            throw new ArgumentException("Passed argument is not valid.");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserTypeAndKey(update.UserType, update.UserKey), cancellationToken)
            .ConfigureAwait(false);

        var dbItem = users.SingleOrDefault();
        if (dbItem == null)
            throw new ArgumentException("User specified by user type and key is not present.");

        // The stored row is matched by the update's own user type and key; the value Update
        // returns is what gets saved, and the store's result is returned.
        var finalUser = dbItem.Update(update);
        finalUser = await _userDatabase.SaveAsync(finalUser, cancellationToken).ConfigureAwait(false);

        return finalUser;
    }
}
