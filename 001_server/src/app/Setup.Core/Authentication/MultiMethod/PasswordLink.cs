/*
 * Resolves a password link secret to the user and password method it belongs to, and applies a
 * redeemed password. The caller's plain secret is encrypted and compared with the stored
 * PasswordResetSecret. A match counts if its reset date is no more than one day old, or if it has
 * no reset date and no password hash yet, which marks an activation link. Redeem then stores the
 * new hash and clears the secret and date, so the link no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public record PasswordLink(ServerUser User, ServerUserAuthMethod Method);

public static class PasswordLinkRules
{
    public static readonly TimeSpan ResetLinkLifetime = TimeSpan.FromDays(1);

    public static PasswordLink? Find(IEnumerable<ServerUser> users, string? secret, DateTime utcNow)
    {
        if (string.IsNullOrEmpty(secret))
            return null;

        // Matching on the encrypted form depends on Encrypt producing the same output for the same
        // input every time.
        var encryptedSecret = EncryptionHelper.Encrypt(secret);
        return users
                .Select(user =>
                {
                    var method = FindOutstandingLink(user, encryptedSecret, utcNow);
                    return method != null ? new PasswordLink(user, method) : null;
                })
                .SingleOrDefault(link => link != null);
    }

    public static PasswordLink? Find(ServerUser? user, string? secret, DateTime utcNow)
    {
        return user is null ? null : Find([user], secret, utcNow);
    }

    public static ServerUserAuthMethod? FindOutstandingLink(ServerUser user, string encryptedSecret, DateTime utcNow)
    {
        if (user == null || user.Deleted || user.AuthMethods == null)
            return null;

        var method = user.AuthMethods.FirstOrDefault(m =>
            m.MethodType == "password" &&
            m.PasswordResetSecret == encryptedSecret);

        if (method is null)
            return null;

        // Example: with a reset date two days ago, the elapsed time exceeds one day and null is
        // returned. An elapsed time of exactly one day is still accepted.
        if (method.PasswordResetDate is { } resetDate)
            return utcNow.Subtract(resetDate) > ResetLinkLifetime ? null : method;

        // Without a reset date, the link stays valid only while no password has been set, and it
        // has no expiry.
        return IsPendingActivation(method) ? method : null;
    }

    public static bool IsPendingActivation(ServerUserAuthMethod method)
    {
        return method.MethodType == "password" && method.PasswordHash == null;
    }

    /// <summary>
    /// Unlike FindOutstandingLink, this requires a hash to exist, so activation links are never
    /// reported as pending resets.
    /// </summary>
    public static bool IsPendingPasswordReset(ServerUserAuthMethod method, DateTime utcNow)
    {
        return method.MethodType == "password" &&
            method.PasswordHash != null &&
            method.PasswordResetSecret != null &&
            method.PasswordResetDate is { } resetDate &&
            utcNow.Subtract(resetDate) <= ResetLinkLifetime;
    }

    public static ServerUser Redeem(ServerUser user, string passwordHash, TimeProvider timeProvider)
    {
        var authMethods = user.AuthMethods.MustNotBeNull("user.AuthMethods");
        // MustNotBeNull guards AuthMethods, and Single throws unless the user has exactly one
        // password method.
        var passwordMethod = authMethods.Single(m => m.MethodType == "password");
        var redeemed = passwordMethod with
        {
            PasswordHash = passwordHash,
            PasswordResetSecret = null,
            PasswordResetDate = null,
        };

        // Builds a new user in which the password method is replaced in its original position, the
        // update time is set and any mail error is cleared.
        return user with
        {
            AuthMethods = new(authMethods.Select(m =>
                m.MethodType == "password" ? redeemed : m)),
            UpdatedUtcTime = timeProvider.GetUtcDateTimeNow(),
            MailError = null,
        };
    }
}
