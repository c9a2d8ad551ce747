using Oblatix.CyveTor.Server.ApiServices;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Authentication;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// The user and the exact auth method a password reset link refers to.
/// </summary>
public record PasswordLink(ServerUser User, ServerUserAuthMethod Method);

/// <summary>
/// Identifies the user and auth method a password reset link refers to.
/// </summary>
public static class PasswordLinkRules
{
    /// <summary>
    /// Normal password reset links expire, newly created user links do not.
    /// </summary>
    public static readonly TimeSpan ResetLinkLifetime = TimeSpan.FromDays(1);

    /// <summary>
    /// Find a user with a matching, and if the method has an expiration date also valid, password reset
    /// link or a pending activation. May be called without knowing the username.
    /// </summary>
    public static PasswordLink? Find(IEnumerable<ServerUser> users, string? secret, DateTime utcNow)
    {
        // A missing or empty secret never identifies a link, so it returns before any hashing or
        // user scan.
        if (string.IsNullOrEmpty(secret))
        {
            return null;
        }

        // Stored reset secrets are kept as hashes, so the presented secret is hashed the same way
        // before comparing.
        var encryptedSecret = Sha512Authentication.GetPasswordHash(secret);

        // Non-matching users map to null and are filtered out. No match gives null, and more than
        // one user matching the same secret makes SingleOrDefault throw.
        return users.Select(a => FindOutstandingLink(a, encryptedSecret, utcNow) is { } method ? new PasswordLink(a, method) : null).SingleOrDefault(a => a is not null);
    }

    /// <summary>
    /// Find links of a user whose username is already known.
    /// </summary>
    public static PasswordLink? Find(ServerUser? user, string? secret, DateTime utcNow) => user is null ? null : Find([user], secret, utcNow);

    /// <summary>
    /// The outstanding link of a user for an encrypted secret. Null for a removed or passwordless user,
    /// or for an unknown or expired link.
    /// </summary>
    public static ServerUserAuthMethod? FindOutstandingLink(ServerUser? user, string? encryptedSecret, DateTime utcNow)
    {
        if (user is null || user.Deleted || user.AuthMethods is null)
        {
            return null;
        }

        // Only the first password method whose stored secret equals the hash is checked. Other
        // method types never match.
        var method = user.AuthMethods.FirstOrDefault(a => a.MethodType == "password" && a.PasswordResetSecret == encryptedSecret);

        if (method is null)
        {
            return null;
        }

        // A dated link stays valid up to and including one day after its date: created at 10:00,
        // it still works at 10:00 the next day. An undated link works only while no password hash
        // exists, and it never expires.
        return method.PasswordResetDate is { } date
            ? utcNow.Subtract(date) <= ResetLinkLifetime ? method : null
            : IsPendingActivation(method) ? method : null;
    }

    /// <summary>
    /// Is the password method waiting for its initial password?
    /// </summary>
    public static bool IsPendingActivation(ServerUserAuthMethod method) => method.MethodType == "password" && method.PasswordHash is null;

    /// <summary>
    /// Is the password method waiting for a password reset link to be redeemed? Such methods
    /// expire like normal reset links.
    /// </summary>
    public static bool IsPendingPasswordReset(ServerUserAuthMethod method, DateTime utcNow) =>
        method.MethodType == "password" &&
        method.PasswordHash is not null &&
        method.PasswordResetSecret is not null &&
        method.PasswordResetDate is { } date &&
        utcNow.Subtract(date) <= ResetLinkLifetime;

    /// <summary>
    /// Create a user whose password method takes the new password hash and drops its reset link.
    /// </summary>
    public static ServerUser Redeem(ServerUser user, string passwordHash, TimeProvider timeProvider)
    {
        // Single requires exactly one password method. None or several throw instead of redeeming.
        var replacesPasswordMethod = user.AuthMethods.MustNotBeNull().Single(a => a.MethodType == "password");

        var redeemed = replacesPasswordMethod with
        {
            PasswordHash = passwordHash,
            PasswordResetSecret = null,
            PasswordResetDate = null
        };

        // Every password method is swapped for the redeemed one, which is only one method given
        // the check above. The update time is refreshed and MailError is cleared.
        return user with
        {
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>(user.AuthMethods.Select(a => a.MethodType == "password" ? redeemed : a)),
            UpdatedUtcTime = timeProvider.GetUtcDateTimeNow(),
            MailError = null
        };
    }
}
