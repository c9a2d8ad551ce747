/*
 * Creates or updates a MultiMethod user that signs in by password, Windows or Entra, and gives it
 * the administrator server role. The public overload picks the method from whether a password is
 * given, and a switch then sends each method to its own path. Each path checks its input and
 * whether the method is offered in the current settings. Password users are found by an external
 * key built from the email, and directory users by the key of the account that the directory
 * provider resolves. A bound user of another type is refused; a bound MultiMethod user is updated
 * only when allowed, and a missing one is created, archived when the license limit is reached.
 * Every successful path ends in GrantAdministratorAsync, which reports whether the user is
 * archived.
 */
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Password;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.Windows;
using Oblatix.CyveTor.Server.PasswordPolicy;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

/// <summary>
/// Grants administration during MultiMethod setup.
/// </summary>
public class MultiMethodSecurity : ISecurityService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly AuthMethodRegistry _authMethodRegistry;
    /// <summary>
    /// Saves a user whose password was replaced and revokes its old password method in the same
    /// call.
    /// </summary>
    private readonly AuthMethodRevocationHelper _authMethodRevocationHelper;
    /// <summary>
    /// Saves newly created Windows and Entra users; password users are saved through _userDatabase
    /// instead.
    /// </summary>
    private readonly DirectoryProfileSyncService _directoryProfileSyncService;
    private readonly PasswordHasher _passwordHasher;
    private readonly Server.PasswordPolicy.PasswordValidator _passwordValidator;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    /// <summary>
    /// Passed to PasswordLinkRules.Redeem when an existing user's password is replaced.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserService _userService;
    private readonly ILogger<MultiMethodSecurity> _logger;

    public MultiMethodSecurity(
        GlobalAppSettings appSettings,
        AuthMethodRegistry authMethodRegistry,
        AuthMethodRevocationHelper authMethodRevocationHelper,
        DirectoryProfileSyncService directoryProfileSyncService,
        PasswordHasher passwordHasher,
        Server.PasswordPolicy.PasswordValidator passwordValidator,
        ServerRoleDatabase serverRoleDatabase,
        TimeProvider timeProvider,
        IUserDatabase userDatabase,
        IUserService userService,
        ILogger<MultiMethodSecurity> logger)
    {
        _appSettings = appSettings;
        _authMethodRegistry = authMethodRegistry;
        _authMethodRevocationHelper = authMethodRevocationHelper;
        _directoryProfileSyncService = directoryProfileSyncService;
        _passwordHasher = passwordHasher;
        _passwordValidator = passwordValidator;
        _serverRoleDatabase = serverRoleDatabase;
        _timeProvider = timeProvider;
        _userDatabase = userDatabase;
        _userService = userService;
        _logger = logger;
    }

    public async Task<AddAdministratorResult> AddAdministratorAsync(
        string username,
        string? password,
        bool updateUserIfExists,
        bool logToConsole,
        CancellationToken cancellationToken)
    {
        // A null or empty password selects the Windows method: a domain account name with no
        // password goes to AddWindowsAdministratorAsync, while an email with a password goes to
        // the password path. Entra can only be reached through the overload that takes methodType.
        var methodType = string.IsNullOrEmpty(password) ? "windows" : "password";

        var result = await AddAdministratorAsync(
                methodType, username, password, updateUserIfExists, logToConsole, cancellationToken)
            .ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Method names are matched exactly, including case, so a value such as "Windows" falls to the
    /// default and throws ArgumentOutOfRangeException instead of returning a result.
    /// </summary>
    public async Task<AddAdministratorResult> AddAdministratorAsync(
        string methodType,
        string username,
        string? password,
        bool updateUserIfExists,
        bool logToConsole,
        CancellationToken cancellationToken)
    {
        var logger = new SecurityLogger(_logger, logToConsole);

        switch (methodType)
        {
            case "password":
                // A null password is turned into an empty string, so the policy validator always
                // receives a string to judge.
                return await AddPasswordAdministratorAsync(username, password ?? "", updateUserIfExists, logger, cancellationToken)
                    .ConfigureAwait(false);
            case "windows":
                return await AddWindowsAdministratorAsync(username, updateUserIfExists, logger, cancellationToken)
                    .ConfigureAwait(false);
            case "entra":
                return await AddEntraAdministratorAsync(username, updateUserIfExists, logger, cancellationToken)
                    .ConfigureAwait(false);
            default:
                throw new ArgumentOutOfRangeException(nameof(methodType), methodType, "Unknown sign-in method.");
        }
    }

    /// <summary>
    /// The checks run in order (empty email, email format, method offered, password policy), and
    /// each failure returns before any user is read from the database.
    /// </summary>
    private async Task<AddAdministratorResult> AddPasswordAdministratorAsync(
        string username,
        string password,
        bool updateUserIfExists,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        // Trimmed once and used as the sign-in email everywhere below, so surrounding spaces never
        // reach the external key, the lookup or the stored method.
        var signInEmail = username?.Trim() ?? "";

        if (signInEmail.Length == 0)
        {
            logger.Log(ConsoleWriterEntryType.Error, "Username required.");
            return AddAdministratorResult.InvalidUsername;
        }

        if (!EmailAddressHelper.IsValid(signInEmail))
        {
            logger.Log(ConsoleWriterEntryType.Error, "Username must be a valid email address.");
            return AddAdministratorResult.InvalidUsername;
        }

        // Checked only after the username checks, so a malformed username is reported as
        // InvalidUsername even when password sign-in is disabled.
        var offered = _authMethodRegistry.IsOffered("password", _appSettings.GetSnapshot());

        if (!offered)
        {
            logger.Log(
                ConsoleWriterEntryType.Error,
                "The password sign-in method is not enabled. Omit the password to create a Windows administrator.");
            return AddAdministratorResult.MethodNotEnabled;
        }

        // This runs before any lookup, so an invalid password returns InvalidPassword even for an
        // existing user that would otherwise get AlreadyExists.
        var validation = _passwordValidator.Validate(password, new[] { signInEmail });
        if (!validation.Success)
        {
            logger.Log(ConsoleWriterEntryType.Error, validation.Message);
            return AddAdministratorResult.InvalidPassword;
        }

        logger.Log(ConsoleWriterEntryType.Information, "Setting user " + signInEmail + " as server administrator.");

        using (Profiler.Task("AddAdministrator (MultiMethod password)"))
        {
            // The key derived from the email binds a user to its password method; it is used both
            // to look the user up and to build a new method.
            var externalKey = PasswordAuthMethodProvider.CreateExternalKey(signInEmail).MustNotBeNull();
            // All users are loaded once and searched in memory, both for the bound user and,
            // below, for an owner of the profile email.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

            logger.Log(ConsoleWriterEntryType.Information, "Checking if user already exists...");

            // The bound user may be of any type, so RefuseForeignTypedUser runs before either
            // branch uses it.
            var user = MultiMethodUserLookup.FindBoundUser(users, "password", externalKey);

            var refused = RefuseForeignTypedUser(user, logger);
            if (refused != null)
            {
                return refused.Value;
            }

            if (user != null)
            {
                logger.Log(ConsoleWriterEntryType.Information, "User found.");

                // Without updateUserIfExists, the existing user keeps its password and gets no
                // grant.
                if (!updateUserIfExists)
                {
                    return AddAdministratorResult.AlreadyExists;
                }

                // The saved user that ReplacePasswordAsync returns, with its password method
                // revoked, replaces the found one and is the one granted below.
                user = await ReplacePasswordAsync(user, password, cancellationToken).ConfigureAwait(false);

                logger.Log(ConsoleWriterEntryType.Information, "User password set.");
                // An archived user stays archived; only a warning is logged, and the grant still
                // follows.
                LogArchivedUserGrant(user, logger);
            }
            else
            {
                // With no bound password user, a user whose profile already holds this email
                // blocks creation with AlreadyExists, and updateUserIfExists does not change that.
                var owner = MultiMethodUserLookup.FindProfileEmailOwner(users, signInEmail);

                if (owner != null)
                {
                    logger.Log(
                        ConsoleWriterEntryType.Error,
                        $"Email {signInEmail} already belongs to user {owner.DisplayName} " +
                        $"(id {owner.UserId}), who has no password sign-in method.");
                    return AddAdministratorResult.AlreadyExists;
                }

                // The email serves as the method's username, as the source of its external key and
                // as its email; the hash is added with a with-expression because CreateMethod
                // takes none.
                var method = CreateMethod("password", signInEmail, externalKey, signInEmail, null, null) with
                {
                    PasswordHash = _passwordHasher.HashPassword(password)
                };

                // The new user is named "Admin" and gets the email, with "password" recorded as
                // the email source, no name source and no directory verdict.
                user = await CreateUserAsync(
                        "Admin",
                        method,
                        null,
                        signInEmail,
                        null,
                        "password",
                        logger,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            var result = await GrantAdministratorAsync(user, logger, cancellationToken).ConfigureAwait(false);
            return result;
        }
    }

    /// <summary>
    /// Grants the named Windows account, or the current Windows identity when no name is given.
    /// </summary>
    private async Task<AddAdministratorResult> AddWindowsAdministratorAsync(
        string? username,
        bool updateUserIfExists,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        // Both conditions must hold: the process must run on Windows, which GetCurrentAccountName
        // also needs, and the method must be offered in the settings.
        if (!OperatingSystem.IsWindows() ||
            !_authMethodRegistry.IsOffered("windows", _appSettings.GetSnapshot()))
        {
            logger.Log(
                ConsoleWriterEntryType.Error,
                "The Windows sign-in method is not available on this server. " +
                "Provide an email and a password to create a password administrator.");
            return AddAdministratorResult.MethodNotEnabled;
        }

        string accountName;
        // With no name given, the account that runs the server process becomes the administrator.
        if (string.IsNullOrEmpty(username))
        {
            accountName = GetCurrentAccountName();
            logger.Log(ConsoleWriterEntryType.Information, "Setting current user (" + accountName + ") as server administrator.");
        }
        else
        {
            accountName = username.Trim();
            logger.Log(ConsoleWriterEntryType.Information, "Setting user " + accountName + " as server administrator.");
        }

        // The qualified-name check applies to the current account as well as to a named one.
        if (!WindowsAccountName.IsQualified(accountName))
        {
            logger.Log(
                ConsoleWriterEntryType.Error,
                "The Windows account name '" + accountName + "' is not of the form DOMAIN\\username.");
            return AddAdministratorResult.InvalidUsername;
        }

        var result = await AddDirectoryAdministratorAsync(
                "windows", accountName, updateUserIfExists, logger, cancellationToken)
            .ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Marked Windows-only; its one caller reaches it only after the OperatingSystem.IsWindows
    /// check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string GetCurrentAccountName()
    {
        // The identity is disposed once its name has been read.
        using var identity = WindowsIdentity.GetCurrent();
        return identity.Name;
    }

    /// <summary>
    /// Grants the named Entra account. Entra has no fallback to a signed-in identity, so one must be named.
    /// </summary>
    private async Task<AddAdministratorResult> AddEntraAdministratorAsync(
        string? username,
        bool updateUserIfExists,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        // The name is checked before the settings, so an empty name returns InvalidUsername even
        // when Entra is disabled.
        var identifier = username?.Trim() ?? "";

        if (identifier.Length == 0)
        {
            logger.Log(ConsoleWriterEntryType.Error, "Username required.");
            return AddAdministratorResult.InvalidUsername;
        }

        if (!_authMethodRegistry.IsOffered("entra", _appSettings.GetSnapshot()))
        {
            logger.Log(ConsoleWriterEntryType.Error, "The Entra sign-in method is not enabled on this server.");
            return AddAdministratorResult.MethodNotEnabled;
        }

        logger.Log(ConsoleWriterEntryType.Information, "Setting user " + identifier + " as server administrator.");

        var result = await AddDirectoryAdministratorAsync(
                "entra", identifier, updateUserIfExists, logger, cancellationToken)
            .ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Resolves the directory account and grants administration to the user bound to it,
    /// creating that user when there is none.
    /// </summary>
    private async Task<AddAdministratorResult> AddDirectoryAdministratorAsync(
        string methodType,
        string identifier,
        bool updateUserIfExists,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        // The directory provider for the method type turns the identifier into an account or an
        // error code.
        var resolution = await DirectoryAccountResolution.ResolveAsync(
                _authMethodRegistry.GetDirectoryProvider(methodType), identifier, _logger, cancellationToken)
            .ConfigureAwait(false);

        if (resolution.Account == null)
        {
            // Only "notFound" becomes a result; every other error, such as "unreachable", throws
            // InvalidOperationException with a message from GetReadErrorMessage.
            if (resolution.Error == "notFound")
            {
                logger.Log(ConsoleWriterEntryType.Information, "Account " + identifier + " not found.");
                return AddAdministratorResult.NotFound;
            }

            throw new InvalidOperationException(GetReadErrorMessage(methodType, resolution.Error));
        }

        var account = resolution.Account;

        logger.Log(ConsoleWriterEntryType.Information, "Account " + identifier + " found.");

        using (Profiler.Task("AddAdministrator (MultiMethod directory)"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);

            logger.Log(ConsoleWriterEntryType.Information, "Checking if user already exists...");

            // Users are matched by the external key the directory returned, not by the identifier
            // as it was typed.
            var user = MultiMethodUserLookup.FindBoundUser(users, methodType, account.ExternalKey);

            var refused = RefuseForeignTypedUser(user, logger);
            if (refused != null)
            {
                return refused.Value;
            }

            if (user != null)
            {
                logger.Log(ConsoleWriterEntryType.Information, "User found.");

                if (!updateUserIfExists)
                {
                    return AddAdministratorResult.AlreadyExists;
                }

                // An existing directory user is not modified; updateUserIfExists only allows the
                // grant to go ahead.
                LogArchivedUserGrant(user, logger);
            }
            else
            {
                user = await CreateDirectoryUserAsync(methodType, account, logger, cancellationToken).ConfigureAwait(false);
            }

            var result = await GrantAdministratorAsync(user, logger, cancellationToken).ConfigureAwait(false);
            return result;
        }
    }

    /// <summary>
    /// Maps a resolution error code to an exception message, and any code not listed gets the
    /// generic message that points to the server log. The guarded Entra case sits before the plain
    /// "unreadable" case, which covers the windows method.
    /// </summary>
    private static string GetReadErrorMessage(string methodType, string error)
    {
        switch (error)
        {
            case "unreachable":
            {
                return "The directory could not be reached.";
            }
            case "unreadable" when methodType == "entra":
            {
                return
                    "Microsoft Graph would not let the server read the account. " +
                    "Grant the application the User.Read.All permission with admin consent.";
            }
            case "unreadable":
            {
                return "The directory would not let the server read the account.";
            }
            default:
            {
                return "The account could not be read from the directory. The server log has the reason.";
            }
        }
    }

    private Task<ServerUser> CreateDirectoryUserAsync(
        string methodType,
        DirectoryAccount account,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        // Username, external key, email, name and account type all come from the resolved
        // directory account.
        var method = CreateMethod(
            methodType,
            account.Username,
            account.ExternalKey,
            account.Email,
            account.Name,
            account.AccountType);

        // When UserAuthMethodRules says the method can supply an email, the method type is
        // recorded as the source of both name and email; otherwise neither has a source.
        var source = UserAuthMethodRules.CanSupplyEmail(method) ? methodType : null;

        // A directory account with no name gives an empty user name.
        return CreateUserAsync(
            account.Name ?? "",
            method,
            account.Verdict,
            account.Email,
            source,
            source,
            logger,
            cancellationToken);
    }

    /// <summary>
    /// Grants the user administration and reports whether the user is archived.
    /// </summary>
    private async Task<AddAdministratorResult> GrantAdministratorAsync(
        ServerUser user,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        // The role is granted before the archived check, so an archived user is still granted and
        // reported as CreatedArchived.
        await AdministratorRoleHelper.GrantAsync(_serverRoleDatabase, user, logger, cancellationToken).ConfigureAwait(false);

        return user.ActiveStatus == UserActiveStatus.Archived
            ? AddAdministratorResult.CreatedArchived
            : AddAdministratorResult.Created;
    }

    private async Task<ServerUser> CreateUserAsync(
        string name,
        ServerUserAuthMethod method,
        DirectoryAccountVerdict? verdict,
        string? email,
        string? nameSource,
        string? emailSource,
        SecurityLogger logger,
        CancellationToken cancellationToken)
    {
        // Built and, when the license count is at its limit, archived in memory first, so the user
        // is saved only once, already in its final state.
        var user = ServerUser.CreateNewMultiMethod(name, method, email, nameSource, emailSource);

        if (!await _userService.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
        {
            user = user.Archive();
        }

        // Password users are saved directly. Directory users are saved through the profile sync
        // service, which receives the method and verdict along with a copy whose name is empty and
        // whose email is null.
        user = method.MethodType == "password"
            ? await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false)
            : await _directoryProfileSyncService
                .SaveDirectorySelectionAsync(user with { Name = "", Email = null }, method, verdict, cancellationToken)
                .ConfigureAwait(false);

        logger.Log(ConsoleWriterEntryType.Information, "User created.");

        // Checked on the user returned by the save, which is also the user that is returned.
        if (user.ActiveStatus == UserActiveStatus.Archived)
        {
            logger.Log(
                ConsoleWriterEntryType.Warning,
                "User was created as archived, because all available licenses are already in use. " +
                "User can log in and administer settings, but can't send data from CyveTor trackers to CyveTor server.");
        }

        return user;
    }

    /// <summary>
    /// Replaces the stored password, saves the user and revokes the password sign-in method.
    /// </summary>
    private async Task<ServerUser> ReplacePasswordAsync(
        ServerUser user,
        string password,
        CancellationToken cancellationToken)
    {
        // Single needs exactly one password method on the user; none, or more than one, throws.
        var method = user.AuthMethods.MustNotBeNull().Single(method => method.MethodType == "password");

        // The new hash goes through PasswordLinkRules.Redeem with the current time source, and the
        // user it returns is the one saved.
        var stored = PasswordLinkRules.Redeem(user, _passwordHasher.HashPassword(password), _timeProvider);

        // The password method captured before the change is the one revoked, and the saved user
        // comes back from this call.
        var revoked = await _authMethodRevocationHelper
            .SaveAndRevokeAsync(stored, method, cancellationToken)
            .ConfigureAwait(false);

        return revoked;
    }

    private static void LogArchivedUserGrant(ServerUser user, SecurityLogger logger)
    {
        if (user.ActiveStatus != UserActiveStatus.Archived)
        {
            return;
        }

        logger.Log(
            ConsoleWriterEntryType.Warning,
            "User is archived. User can log in and administer settings, but can't send data from CyveTor trackers to CyveTor server.");
    }

    /// <summary>
    /// Refuses when a user of another type already holds the identity a method would bind.
    /// </summary>
    private static AddAdministratorResult? RefuseForeignTypedUser(ServerUser? user, SecurityLogger logger)
    {
        // A null user or a MultiMethod user lets the caller continue, signalled by null; only a
        // user of another type yields AlreadyExists.
        if (user == null || user.UserType == "MultiMethod")
        {
            return null;
        }

        logger.Log(
            ConsoleWriterEntryType.Error,
            $"The sign-in identity already belongs to user {user.DisplayName} (id {user.UserId}), " +
            $"which is of type '{user.UserType}' instead of a MultiMethod user.");
        return AddAdministratorResult.AlreadyExists;
    }

    private static ServerUserAuthMethod CreateMethod(
        string methodType,
        string username,
        string? externalKey,
        string? email,
        string? name,
        string? accountType)
    {
        // The email is normalized for storage, and each method gets a new security stamp from
        // AuthMethodFactory.
        var method = new ServerUserAuthMethod(
            methodType,
            username,
            externalKey,
            MultiMethodUserLookup.NormalizeEmailForStorage(email),
            name,
            accountType,
            null,
            null,
            null,
            AuthMethodFactory.CreateSecurityStamp());
        return method;
    }
}
