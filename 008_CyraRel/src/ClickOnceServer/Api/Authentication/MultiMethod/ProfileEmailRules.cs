using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Keeps the user email tied to a user's authentication methods.
/// </summary>
public static class ProfileEmailRules
{
    /// <summary>
    /// The email is available when no other profile user uses it. Compared trimmed and case-insensitively.
    /// </summary>
    public static async Task<bool> IsEmailAvailableAsync(IUserDatabase userDatabase, int userId, string email, CancellationToken cancellationToken)
    {
        // All users are loaded for each check, so the cost grows with the number of users.
        var users = await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        return IsEmailAvailable(users, userId, email);
    }

    /// <summary>
    /// Pure variant for callers that already have the users, and for testing.
    /// </summary>
    public static bool IsEmailAvailable(IEnumerable<ServerUser> users, int userId, string email) => !users.Any(a =>
        a.UserId != userId &&
        a.UserType == "MultiMethod" &&
        StringComparer.OrdinalIgnoreCase.Equals(a.Email?.Trim(), email.Trim()));

    /// <summary>
    /// The email of the method the user email is taken from, when it differs from the user email.
    /// </summary>
    public static string? GetUncopiedSourceEmail(ServerUser user)
    {
        // Only the first method whose type equals EmailSource counts. A null method list or no
        // match gives null.
        var sourceMethod = user.AuthMethods?.FirstOrDefault(a => a.MethodType == user.EmailSource);

        if (sourceMethod is null)
        {
            return null;
        }

        // Here the comparison ignores case but not surrounding whitespace, unlike
        // IsEmailAvailable.
        return string.IsNullOrEmpty(sourceMethod.Email) || StringComparer.OrdinalIgnoreCase.Equals(sourceMethod.Email, user.Email) ? null : sourceMethod.Email;
    }

    /// <summary>
    /// A user whose only authentication method is password takes its email source from that
    /// method, and its email too when the address is available.
    /// </summary>
    public static async Task<ServerUser> FollowOnlyPasswordMethodAsync(IUserDatabase userDatabase, ServerUser user, CancellationToken cancellationToken)
    {
        // The list pattern matches exactly one method of type password. A null list, several
        // methods or another type leave the user unchanged.
        if (user.AuthMethods is not [{ MethodType: "password" } passwordMethod])
        {
            return user;
        }

        var email = passwordMethod.Email.MustNotBeNull();
        var emailAvailable = await IsEmailAvailableAsync(userDatabase, user.UserId, email, cancellationToken).ConfigureAwait(false);

        // The email source moves to the password method even when its address is taken. In that
        // case the user email stays as it was.
        return user with
        {
            EmailSource = "password",
            Email = emailAvailable ? email : user.Email
        };
    }
}
