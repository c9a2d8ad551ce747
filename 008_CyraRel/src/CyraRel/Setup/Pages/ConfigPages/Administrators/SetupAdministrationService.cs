/*
 * Gives the setup administrator pages access to administrators in the setup database: listing
 * them, adding or revoking them, and deciding which sign-in methods can be used to add one. Each
 * service is resolved from the setup database service provider on the call that needs it, so no
 * database state is kept in this class. The authentication type string chooses between the legacy
 * path, where users are Windows or CyveTor accounts, and the MultiMethod path, which relies on the
 * auth method registry and a snapshot of the global app settings.
 */
using System.Security.Principal;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Setup.Administrators;
using Oblatix.CyveTor.Server.Setup.DatabaseConnectionHandling;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Setup.Pages.ConfigPages.Administrators;

public record SignInMethodAccount(string MethodType, string Account);

public class SetupAdministrationService
{
    /// <summary>
    /// Pairs the server resource with the Administrator server role; the members of this role are
    /// the administrators.
    /// </summary>
    private static readonly ResourceRoleKey AdministratorRoleKey = new(ResourceKey.Server, ServerRole.Administrator.ServerRoleId);

    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
    private readonly SetupAuthenticationTypeReader _setupAuthenticationTypeReader;

    public SetupAdministrationService(ISetupDatabaseServiceProvider setupDatabaseServiceProvider, SetupAuthenticationTypeReader setupAuthenticationTypeReader)
    {
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        _setupAuthenticationTypeReader = setupAuthenticationTypeReader;
    }

    public Task<string> GetAuthenticationTypeAsync(CancellationToken cancellationToken)
    {
        return _setupAuthenticationTypeReader.GetAsync(cancellationToken);
    }

    public Task<bool> IsMultiMethodAsync(CancellationToken cancellationToken)
    {
        return _setupAuthenticationTypeReader.IsMultiMethodAsync(cancellationToken);
    }

    /// <summary>
    /// A "Windows" type counts only when running on Windows; elsewhere callers treat it like
    /// CyveTor/password, e.g. "Windows" on Linux gives userType "CyveTor" in
    /// GetAdministratorsAsync.
    /// </summary>
    public static bool IsWindowsAuthentication(string authenticationType)
    {
        return OperatingSystem.IsWindows() && authenticationType == "Windows";
    }

    /// <summary>
    /// Keeps administrators of one user type and returns their usernames; a matching user with a
    /// null Username makes MustNotBeNull fail.
    /// </summary>
    public async Task<string[]> GetAdministratorsAsync(string authenticationType, CancellationToken cancellationToken)
    {
        var userType = IsWindowsAuthentication(authenticationType) ? "Windows" : "CyveTor";
        var users = await GetAdministratorUsersAsync(cancellationToken).ConfigureAwait(false);
        return users
            .Where(a => a.UserType == userType)
            .Select(a => a.Username.MustNotBeNull("u.Username"))
            .ToArray();
    }

    /// <summary>
    /// Two lookups: the ids of the administrator role's members, then the user records for those
    /// ids.
    /// </summary>
    public async Task<ServerUser[]> GetAdministratorUsersAsync(CancellationToken cancellationToken)
    {
        var userIds = await _setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>()
            .GetServerRoleMembersAsync(AdministratorRoleKey, cancellationToken)
            .ConfigureAwait(false);

        return await _setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken)
            .ConfigureAwait(false);
    }

    public Task RemoveAdministratorAsync(int userId, CancellationToken cancellationToken)
    {
        return AdministratorRoleHelper.RevokeAsync(_setupDatabaseServiceProvider.GetRequiredService<ServerRoleDatabase>(), userId, cancellationToken);
    }

    public async Task<IReadOnlyList<string>> GetAddableMethodTypesAsync(CancellationToken cancellationToken)
    {
        var authenticationType = await GetAuthenticationTypeAsync(cancellationToken).ConfigureAwait(false);
        return GetAddableMethodTypes(authenticationType);
    }

    /// <summary>
    /// Non-MultiMethod types yield exactly one entry, "windows" or "password"; MultiMethod yields
    /// the registry's offered methods for the current settings, kept in registry order and filtered
    /// to types that have an add page.
    /// </summary>
    public IReadOnlyList<string> GetAddableMethodTypes(string authenticationType)
    {
        if (authenticationType != "MultiMethod")
        {
            return [IsWindowsAuthentication(authenticationType) ? "windows" : "password"];
        }

        var (registry, snapshot) = GetAuthMethodRegistry();

        var offered = new List<string>();
        offered.AddRange(registry.GetOfferedMethods(snapshot).Select(a => a.Type).Where(HasAddAdministratorPage));
        return offered;
    }

    /// <summary>
    /// Only these three method types have an add-administrator page, so any other offered type is
    /// dropped.
    /// </summary>
    private static bool HasAddAdministratorPage(string a)
    {
        return a is "windows" or "password" or "entra";
    }

    public IEnumerable<ServerUserAuthMethod> OrderSignInMethods(IEnumerable<ServerUserAuthMethod> methods)
    {
        var (registry, snapshot) = GetAuthMethodRegistry();
        return registry.OrderUserMethods(methods, snapshot);
    }

    /// <summary>
    /// MultiMethod users list their stored methods in registry order, while other users get the
    /// method types derived from their UserType, with the account built from username and email.
    /// </summary>
    public SignInMethodAccount[] GetSignInMethodAccounts(ServerUser administrator)
    {
        if (administrator.UserType == "MultiMethod")
        {
            // A null AuthMethods list is treated as empty, giving an empty result.
            var methods = administrator.AuthMethods ?? new Shared.Equatable.ReadOnlyEquatableList<ServerUserAuthMethod>(Array.Empty<ServerUserAuthMethod>());
            return OrderSignInMethods(methods)
                .Select(a => new SignInMethodAccount(a.MethodType, a.Username))
                .ToArray();
        }

        return LegacyMethodTypes.GetMethodTypes(administrator.UserType)
            .Select(a => new SignInMethodAccount(a, LegacyMethodTypes.GetAccount(a, administrator.Username.MustNotBeNull("administrator.Username"), administrator.Email)))
            .ToArray();
    }

    /// <summary>
    /// A new settings snapshot is taken on every call, so offers and ordering follow the current
    /// settings.
    /// </summary>
    private (AuthMethodRegistry Registry, IGlobalAppSettingsSnapshot Snapshot) GetAuthMethodRegistry()
    {
        var appSettings = _setupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>();
        var snapshot = appSettings.GetSnapshot();
        return (_setupDatabaseServiceProvider.GetRequiredService<AuthMethodRegistry>(), snapshot);
    }

    /// <summary>
    /// MustNotBeNull throws when the factory has no security service for this authentication type.
    /// </summary>
    public Task<AddAdministratorResult> AddAdministratorAsync(string authenticationType, string username, string password, CancellationToken cancellationToken)
    {
        return _setupDatabaseServiceProvider
            .GetRequiredService<SecurityServiceFactory>()
            .Create(authenticationType)
            .MustNotBeNull("_setupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()\r\n            .Create(authenticationType)")
            .AddAdministratorAsync(username, password, true, false, cancellationToken);
    }

    public Task<AddAdministratorResult> AddMultiMethodAdministratorAsync(string methodType, string username, string password, CancellationToken cancellationToken)
    {
        return _setupDatabaseServiceProvider
            .GetRequiredService<MultiMethodSecurity>()
            .AddAdministratorAsync(methodType, username, password, true, false, cancellationToken);
    }

    /// <summary>
    /// Returns false while the user count is below the license limit; otherwise true only when the
    /// trimmed username matches no existing user, i.e. a new user would be added past the limit. A
    /// null username is treated as "".
    /// </summary>
    public async Task<bool> WillAddedUserBeArchivedAsync(string authenticationType, string username, CancellationToken cancellationToken)
    {
        var isLicenseAvailable = await _setupDatabaseServiceProvider.GetRequiredService<IUserService>().IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        if (isLicenseAvailable)
        {
            return false;
        }

        var existingUsers = await _setupDatabaseServiceProvider.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        return FindExistingUser(authenticationType, existingUsers, username?.Trim() ?? "") is null;
    }

    private ServerUser? FindExistingUser(string authenticationType, ServerUser[] existingUsers, string username)
    {
        // Windows users are matched by the key resolved for the name; on other platforms or types,
        // CyveTor users are matched on UserKey ignoring case, so "Admin" matches "admin".
        if (OperatingSystem.IsWindows() && authenticationType == "Windows")
        {
            var userKey = FindWindowsUserKey(username);
            return userKey is null
                ? null
                : existingUsers.FirstOrDefault(a => a.UserType == "Windows" && a.UserKey == userKey);
        }

        return existingUsers.FirstOrDefault(a => a.UserType == "CyveTor" && string.Equals(a.UserKey, username, StringComparison.OrdinalIgnoreCase));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string? FindWindowsUserKey(string username)
    {
        // An empty name stands for the account running the process, whose SID string becomes the
        // key.
        if (username.Length == 0)
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }

        // The finder's null for an unknown account propagates, so FindExistingUser returns null.
        return _setupDatabaseServiceProvider.GetRequiredService<IWindowsUserFinder>().Find(username)?.UserKey;
    }
}
