/*
 * Checks whether a profile email can be used, and keeps the profile email tied to the method
 * chosen as its source. An email counts as available unless another MultiMethod user already holds
 * the same address after trimming, ignoring case. FollowOnlyPasswordMethodAsync uses this
 * availability check before copying a password method's email into the profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class ProfileEmailRules
{
    public static async Task<bool> IsEmailAvailableAsync(IUserDatabase userDatabase, int userId, string email, CancellationToken cancellationToken)
    {
        var users = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        return IsEmailAvailable(users, userId, email);
    }

    public static bool IsEmailAvailable(IEnumerable<ServerUser> users, int userId, string email)
    {
        // The user's own record is excluded, so keeping one's current email counts as available.
        return !users.Any(u =>
            u.UserId != userId &&
            u.UserType == "MultiMethod" &&
            StringComparer.OrdinalIgnoreCase.Equals(u.Email?.Trim(), email.Trim()));
    }

    public static string? GetUncopiedSourceEmail(ServerUser user)
    {
        var sourceMethod = user.AuthMethods?.FirstOrDefault(m => m.MethodType == user.EmailSource);
        // Returns the source method's email only when it is non-empty and differs, ignoring case,
        // from the profile email. Null means there is nothing to copy.
        return sourceMethod is null || string.IsNullOrEmpty(sourceMethod.Email) || StringComparer.OrdinalIgnoreCase.Equals(sourceMethod.Email, user.Email)
            ? null
            : sourceMethod.Email;
    }

    public static async Task<ServerUser> FollowOnlyPasswordMethodAsync(IUserDatabase userDatabase, ServerUser user, CancellationToken cancellationToken)
    {
        // Applies only when the user's sole method is a password method. Any other shape of
        // AuthMethods returns the user unchanged.
        if (user.AuthMethods is not [{ MethodType: "password" } passwordMethod])
            return user;

        var email = passwordMethod.Email.MustNotBeNull("passwordMethod.Email");
        var available = await IsEmailAvailableAsync(userDatabase, user.UserId, email, cancellationToken).ConfigureAwait(false);
        // The email source becomes password in either case, but the email is copied only when no
        // other MultiMethod user holds it.
        return user with { EmailSource = "password", Email = available ? email : user.Email };
    }
}
