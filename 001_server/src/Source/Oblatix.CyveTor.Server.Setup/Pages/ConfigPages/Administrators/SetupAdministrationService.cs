/*
 * Provides the administrator operations used by the setup pages. Each call resolves its
 * database-backed services from ISetupDatabaseServiceProvider, and the string authentication type
 * chooses the path. "MultiMethod" works with per-user sign-in methods drawn from
 * AuthMethodRegistry and the current settings snapshot. "Windows" applies only on a Windows host,
 * and any other value is handled as local "CyveTor" accounts. Administrators are the members of
 * the server Administrator role, resolved to user records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Setup.Administrators;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

/// <summary>
/// Pairs a sign-in method type with the account name shown for that method.
/// </summary>
public record SignInMethodAccount(string MethodType, string Account);

public class SetupAdministrationService
{
    private static readonly ResourceRoleKey AdministratorRoleKey = new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
    private readonly SetupAuthenticationTypeReader _setupAuthenticationTypeReader;

    public SetupAdministrationService(
        ISetupDatabaseServiceProvider setupDatabaseServiceProvider,
        SetupAuthenticationTypeReader setupAuthenticationTypeReader)
    {
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        _setupAuthenticationTypeReader = setupAuthenticationTypeReader;
    }

    public Task<string> GetAuthenticationTypeAsync(CancellationToken cancellationToken = default)
    {
        return _setupAuthenticationTypeReader.GetAsync(cancellationToken);
    }

    public Task<bool> IsMultiMethodAsync(CancellationToken cancellationToken)
    {
        return _setupAuthenticationTypeReader.IsMultiMethodAsync(cancellationToken);
    }

    /// <summary>
    /// On a non-Windows host a "Windows" authentication type is treated like the local account type
    /// throughout this class.
    /// </summary>
    public static bool IsWindowsAuthentication(string authenticationType)
    {
        return OperatingSystem.IsWindows() && authenticationType == "Windows";
    }

    /// <summary>
    /// Returns only the usernames of administrators whose user type matches the effective
    /// authentication type. It throws if a matching user has no username.
    /// </summary>
    public async Task<string[]> GetAdministratorsAsync(string authenticationType, CancellationToken cancellationToken)
    {
        var userType = IsWindowsAuthentication(authenticationType) ? "Windows" : "CyveTor";
        var administratorUsers = await GetAdministratorUsersAsync(cancellationToken).ConfigureAwait(false);
        return administratorUsers
            .Where(u => u.UserType == userType)
            .Select(u => u.Username.MustNotBeNull("u.Username"))
            .ToArray();
    }

    /// <summary>
    /// Runs two queries: the first gets the role member ids, the second loads the user records for
    /// those ids.
    /// </summary>
    public async Task<ServerUser[]> GetAdministratorUsersAsync(CancellationToken cancellationToken)
    {
        var administratorIds = await _setupDatabaseServiceProvider
            .GetRequiredService<ServerRoleDatabase>()
            .GetServerRoleMembersAsync(AdministratorRoleKey, cancellationToken).ConfigureAwait(false);
        var administratorUsers = await _setupDatabaseServiceProvider
            .GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All.WithUserIds(administratorIds), cancellationToken)
            .ConfigureAwait(false);
        return administratorUsers;
    }

    public Task RemoveAdministratorAsync(int userId, CancellationToken cancellationToken)
    {
        return _setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>()
            .RemoveMembersAsync(AdministratorRoleKey, cancellationToken, userId);
    }

    public async Task<IReadOnlyList<string>> GetAddableMethodTypesAsync(CancellationToken cancellationToken)
    {
        var authenticationType = await GetAuthenticationTypeAsync(cancellationToken).ConfigureAwait(false);
        return GetAddableMethodTypes(authenticationType);
    }

    /// <summary>
    /// Outside multi-method mode exactly one method type is addable. In multi-method mode it
    /// returns the methods the registry offers under the current settings, filtered to those that
    /// have an add-administrator page.
    /// </summary>
    public IReadOnlyList<string> GetAddableMethodTypes(string authenticationType)
    {
        if (authenticationType != "MultiMethod")
        {
            return IsWindowsAuthentication(authenticationType)
                ? ["windows"]
                : ["password"];
        }

        var (registry, settings) = GetAuthMethodRegistry();
        var methodTypes = new List<string>();
        methodTypes.AddRange(
            registry.GetOfferedMethods(settings)
                .Select(m => m.Type)
                .Where(HasAddAdministratorPage));
        return methodTypes.AsReadOnly();
    }

    /// <summary>
    /// Only these three method types have a page for adding an administrator.
    /// </summary>
    private static bool HasAddAdministratorPage(string methodType)
    {
        return methodType == "windows"
               || methodType == "password"
               || methodType == "entra";
    }

    public IEnumerable<ServerUserAuthMethod> OrderSignInMethods(IEnumerable<ServerUserAuthMethod> methods)
    {
        var (registry, settings) = GetAuthMethodRegistry();
        return registry.OrderUserMethods(methods, settings);
    }

    /// <summary>
    /// A multi-method user lists its own auth methods in registry order, and a null method list
    /// yields an empty array. A legacy user gets one entry per type returned by LegacyMethodTypes,
    /// with the account built from its username and email.
    /// </summary>
    public SignInMethodAccount[] GetSignInMethodAccounts(ServerUser administrator)
    {
        if (administrator.UserType == "MultiMethod")
        {
            return OrderSignInMethods(administrator.AuthMethods ?? new ReadOnlyEquatableList<ServerUserAuthMethod>(Array.Empty<ServerUserAuthMethod>()))
                .Select(m => new SignInMethodAccount(m.MethodType, m.Username))
                .ToArray();
        }

        return LegacyMethodTypes.GetMethodTypes(administrator.UserType)
            .Select(type => new SignInMethodAccount(
                type,
                LegacyMethodTypes.GetAccount(type, administrator.Username.MustNotBeNull("administrator.Username"), administrator.Email)))
            .ToArray();
    }

    /// <summary>
    /// Takes a fresh settings snapshot on each call, so the offered and ordered methods follow the
    /// latest settings.
    /// </summary>
    private (AuthMethodRegistry Registry, Shared.AppSettings.IGlobalAppSettingsSnapshot Settings) GetAuthMethodRegistry()
    {
        var settings = _setupDatabaseServiceProvider.GetRequiredService<Shared.AppSettings.GlobalAppSettings>()
            .GetSnapshot();
        return (_setupDatabaseServiceProvider.GetRequiredService<AuthMethodRegistry>(),
            settings);
    }

    /// <summary>
    /// Throws if the factory has no security service for the authentication type, instead of
    /// failing with a null reference.
    /// </summary>
    public Task<AddAdministratorResult> AddAdministratorAsync(string authenticationType, string username, string password, CancellationToken cancellationToken)
    {
        return _setupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()
            .Create(authenticationType)
            .MustNotBeNull("_setupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()\r\n            .Create(authenticationType)")
            .AddAdministratorAsync(username, password, true, false, cancellationToken);
    }

    public Task<AddAdministratorResult> AddMultiMethodAdministratorAsync(
        string methodType,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        return _setupDatabaseServiceProvider
            .GetRequiredService<MultiMethodSecurity>()
            .AddAdministratorAsync(methodType, username, password, true, false, cancellationToken);
    }

    /// <summary>
    /// Returns true only when the user count is not below the license limit and the username does
    /// not match an existing user.
    /// </summary>
    public async Task<bool> WillAddedUserBeArchivedAsync(string authenticationType, string username, CancellationToken cancellationToken)
    {
        if (await _setupDatabaseServiceProvider.GetRequiredService<IUserService>()
                .IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        var users = await _setupDatabaseServiceProvider
            .GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

        // The username is trimmed and null becomes empty, so " Alice " is looked up as "Alice".
        return FindExistingUser(authenticationType, users, username?.Trim() ?? "") == null;
    }

    /// <summary>
    /// On Windows the name is resolved to a user key and compared exactly. Otherwise local users
    /// are matched on UserKey ignoring case, so "Alice" finds a key of "alice".
    /// </summary>
    private ServerUser? FindExistingUser(string authenticationType, ServerUser[] users, string username)
    {
        if (OperatingSystem.IsWindows() && authenticationType == "Windows")
        {
            var userKey = FindWindowsUserKey(username);
            return userKey == null
                ? null
                : users.FirstOrDefault(u => u.UserType == "Windows" && u.UserKey == userKey);
        }

        return users.FirstOrDefault(u =>
            u.UserType == "CyveTor"
            && string.Equals(u.UserKey, username, StringComparison.OrdinalIgnoreCase));
    }

    [SupportedOSPlatform("windows")]
    private string? FindWindowsUserKey(string username)
    {
        // An empty username resolves to the security identifier of the identity the current
        // process runs as.
        if (username.Length == 0)
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }

        return _setupDatabaseServiceProvider.GetRequiredService<IWindowsUserFinder>().Find(username)?.UserKey;
    }
}
