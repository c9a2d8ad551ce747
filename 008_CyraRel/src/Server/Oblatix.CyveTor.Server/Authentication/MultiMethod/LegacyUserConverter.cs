/*
 * Turns a user whose type maps to a legacy method type into a "MultiMethod" user with exactly one
 * auth method built from the old fields. Any other user type makes Convert throw
 * ArgumentException. The user gets a fresh key and a null username, and its name and email sources
 * come from UserAuthMethodRules for the new method. GetEmailAfterConversion gives the email the
 * user will have afterwards, and the duplicate-email check uses it too.
 */
using System;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class LegacyUserConverter
{
    public static bool IsLegacy(ServerUser user)
    {
        return LegacyMethodTypes.GetMethodType(user.UserType) != null;
    }

    /// <summary>
    /// Password users had their login name in Username, so that value becomes their email, and the
    /// old Email field is dropped.
    /// </summary>
    public static string? GetEmailAfterConversion(ServerUser user)
    {
        return LegacyMethodTypes.GetMethodType(user.UserType) == "password"
            ? user.Username
            : user.Email;
    }

    public static ServerUser Convert(ServerUser user)
    {
        if (!IsLegacy(user))
        {
            throw new ArgumentException($"User {user.UserId} is not a legacy user.", nameof(user));
        }

        // Cannot be null here, because IsLegacy passed above.
        string methodType = LegacyMethodTypes.GetMethodType(user.UserType).MustNotBeNull();

        ServerUserAuthMethod method = methodType == "windows"
            ? CreateWindowsMethod(user)
            : CreatePasswordMethod(user);

        (string nameSource, string emailSource) = UserAuthMethodRules.GetInitialSources(method);
        // Statuses 1 and 2 become 0; any other value, such as 3, is kept unchanged.
        int status = user.ActiveStatus is 1 or 2
            ? 0
            : user.ActiveStatus;

        // The old UserKey is not lost for Windows users, because CreateWindowsMethod stores it in
        // the method before this record replaces it with a new GUID.
        return user with
        {
            UserType = "MultiMethod",
            UserKey = Guid.NewGuid().ToString(),
            Username = null,
            ActiveStatus = status,
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc),
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>([method]),
            Email = GetEmailAfterConversion(user),
            NameSource = nameSource,
            EmailSource = emailSource,
        };
    }

    private static ServerUserAuthMethod CreateWindowsMethod(ServerUser user)
    {
        string username = user.Username.MustNotBeNull();
        // Local or domain account type is taken from whether the username names a machine-local
        // account.
        return new ServerUserAuthMethod(
            "windows",
            username,
            user.UserKey,
            user.Email,
            user.Name,
            WindowsAccountName.IsMachineLocal(username)
                ? WindowsAccountTypes.Local
                : WindowsAccountTypes.Domain,
            null,
            null,
            null,
            AuthMethodFactory.CreateSecurityStamp());
    }

    /// <summary>
    /// With a LockSecret set, the password and reset date are dropped and the lock secret fills the
    /// secret slot. Without one, the password, reset secret and reset date carry over.
    /// </summary>
    private static ServerUserAuthMethod CreatePasswordMethod(ServerUser user)
    {
        return new ServerUserAuthMethod(
            "password",
            user.Username.MustNotBeNull(),
            PasswordAuthMethodProvider.CreateExternalKey(user.Username).MustNotBeNull(),
            user.Username,
            null,
            null,
            user.LockSecret == null ? user.Password : null,
            user.LockSecret ?? user.PasswordResetSecret,
            user.LockSecret != null ? null : user.PasswordResetDate,
            AuthMethodFactory.CreateSecurityStamp());
    }
}
