/*
 * Converts a legacy user (user type "Windows" or "CyveTor") into a MultiMethod user that holds a
 * single auth method built from its legacy fields. Convert rejects non-legacy users and builds a
 * windows or password method. It remaps the active status and takes the initial name and email
 * sources from UserAuthMethodRules. It returns a copy with a fresh user key, no username and the
 * post-conversion email. GetEmailAfterConversion is also used on its own to predict that email
 * before any conversion.
 */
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

    public static string? GetEmailAfterConversion(ServerUser user)
    {
        // PasswordAuthMethodProvider: account = user.Username, email = user.Username
        // WindowsAuthMethodProvider: account = user.Username, email = user.Email
        return LegacyMethodTypes.GetMethodType(user.UserType) == "password" ? user.Username : user.Email;
    }

    public static ServerUser Convert(ServerUser user)
    {
        if (!IsLegacy(user))
        {
            throw new ArgumentException($"User {user.UserId} is not a legacy user.", nameof(user));
        }

        // The method type is non-null here because IsLegacy has just checked that the user type
        // maps to a method.
        var methodType = LegacyMethodTypes.GetMethodType(user.UserType).MustNotBeNull();

        var authMethod = methodType == "windows"
            ? CreateWindowsMethod(user)
            : CreatePasswordMethod(user);

        // Active statuses 1 and 2 become 0; any other value, such as 3, is kept as it is.
        var newActiveStatus = user.ActiveStatus is 1 or 2
            ? 0
            : user.ActiveStatus;

        var (nameSource, emailSource) = UserAuthMethodRules.GetInitialSources(authMethod);

        return user with
        {
            UserType = "MultiMethod",
            UserKey = Guid.NewGuid().ToString(),
            Username = null,
            ActiveStatus = newActiveStatus,
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc),
            AuthMethods = new ReadOnlyEquatableList<ServerUserAuthMethod>([authMethod]),
            Email = GetEmailAfterConversion(user),
            NameSource = nameSource,
            EmailSource = emailSource,
        };
    }

    /// <summary>
    /// The legacy user key becomes the method's external key. The account type is Local or Domain
    /// depending on whether the username is machine-local.
    /// </summary>
    private static ServerUserAuthMethod CreateWindowsMethod(ServerUser user)
    {
        return new ServerUserAuthMethod(
            MethodType: "windows",
            Username: user.Username.MustNotBeNull(),
            ExternalKey: user.UserKey,
            Email: user.Email,
            Name: user.Name,
            AccountType: Windows.WindowsAccountName.IsMachineLocal(user.Username) ? Windows.WindowsAccountTypes.Local : Windows.WindowsAccountTypes.Domain,
            PasswordHash: null, PasswordResetSecret: null, PasswordResetDate: null,
            SecurityStamp: AuthMethodFactory.CreateSecurityStamp());
    }

    /// <summary>
    /// When a lock secret exists, the password hash and reset date are dropped and the lock secret
    /// becomes the reset secret; otherwise the hash, reset secret and reset date carry over as they
    /// are.
    /// </summary>
    private static ServerUserAuthMethod CreatePasswordMethod(ServerUser user)
    {
        return new ServerUserAuthMethod(
            MethodType: "password",
            Username: user.Username.MustNotBeNull(),
            ExternalKey: Password.PasswordAuthMethodProvider.CreateExternalKey(user.Username).MustNotBeNull(),
            Email: user.Username,
            Name: null, AccountType: null,
            PasswordHash: user.LockSecret == null ? user.Password : null,
            PasswordResetSecret: user.LockSecret ?? user.PasswordResetSecret,
            PasswordResetDate: user.LockSecret != null ? null : user.PasswordResetDate,
            SecurityStamp: AuthMethodFactory.CreateSecurityStamp());
    }
}
