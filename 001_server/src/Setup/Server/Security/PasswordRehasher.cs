/*
 * Replaces a user's stored password hash with a fresh one from PasswordHasher and saves the user.
 * The hash is either the legacy one on the user record or the one on a bound password auth method.
 * The new hash is only written if that method still holds the hash that was verified. Rehashing
 * never fails the caller: a concurrency conflict or any other error except cancellation is only
 * logged.
 */
using System.Data;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Security;

public class PasswordRehasher(
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher,
    ILogger<PasswordRehasher> logger)
{
    public Task RehashLegacyUserAsync(ServerUser user, string password, CancellationToken cancellationToken)
    {
        return SaveAsync(user with { Password = passwordHasher.HashPassword(password) }, cancellationToken);
    }

    /// <summary>
    /// Nothing is saved when the bound method is gone or its hash changed after verification, so a
    /// newer hash is never overwritten.
    /// </summary>
    public Task RehashPasswordMethodAsync(ServerUser user, string externalKey, string verifiedPasswordHash, string password, CancellationToken cancellationToken)
    {
        var rehashedUser = WithRehashedPasswordMethod(user, externalKey, verifiedPasswordHash, passwordHasher.HashPassword(password));

        if (rehashedUser == null)
            return Task.CompletedTask;

        return SaveAsync(rehashedUser, cancellationToken);
    }

    /// <summary>
    /// Returns a copy of the user in which only the found method carries the new hash, or null when
    /// there is no match.
    /// </summary>
    private static ServerUser? WithRehashedPasswordMethod(ServerUser user, string externalKey, string verifiedPasswordHash, string newPasswordHash)
    {
        var method = MultiMethodUserLookup.FindBoundMethod(user, "password", externalKey);

        if (method == null || method.PasswordHash != verifiedPasswordHash)
            return null;

        var rehashed = method with { PasswordHash = newPasswordHash };

        // Methods are swapped by reference, so another method that merely compares equal to the
        // found one keeps its old hash.
        return user with
        {
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(user
                .AuthMethods
                .MustNotBeNull()
                .Select(existing => ReferenceEquals(existing, method) ? rehashed : existing))
        };
    }

    private async Task SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        try
        {
            await userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
        }
        catch (DBConcurrencyException)
        {
            // The user changed since the password was verified (a concurrent set-password
            // or resource change). Skipping is correct: the verification that succeeded
            // used the now-superseded hash, and that equally-concurrent login remains
            // governed by the normal expiry and concurrency check.
            logger.LogInformation(
                "Password rehash for user {UserId} was skipped because the user was saved in the meantime.",
                user.UserId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through to the caller, but every other failure only logs a
            // warning.
            logger.LogWarning(
                ex,
                "Password rehash for user {UserId} failed.",
                user.UserId);
        }
    }
}
