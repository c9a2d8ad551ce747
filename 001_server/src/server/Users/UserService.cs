/*
 * Manages server user records: finding or creating users, the lock, unlock and password-reset
 * flows for CyveTor users, email changes, deactivation, deletion and license-based permission
 * checks. Almost every mutation follows the same pattern: read the current row from IUserDatabase,
 * derive an updated ServerUser through one of its methods, then save and return the saved
 * instance. Secrets are encrypted with EncryptionHelper and passwords are hashed with
 * PasswordHasher before they reach a ServerUser. Deletion runs in two phases: the user is first
 * saved as deleted, then RemoveAllUserReferencesAsync clears dependent data under scoped user
 * contexts and removes the row last. New users are checked against the license through
 * IsUserCountBelowLicenseLimitAsync and are archived when the limit is already reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;


namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Implements IUserService on top of the user database and many per-feature stores; CanEditUsers is
/// fixed to true here.
/// </summary>
[Obfuscation(Feature = "control flow", Exclude = false, ApplyToMembers = true)]
public class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Keyed async lock used only by GetOrCreateUserAsync. The key is the formatted user type and
    /// key, so concurrent calls for the same identity on this instance run one after another, while
    /// calls for different identities run in parallel.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
    private readonly RuntimeContext _runtimeContext;
    private readonly LicenseReader _licenseReader;
    private readonly Oblatix.CyveTor.Server.Ai.Tagging.Logging.AiTagRunLogDatabase _aiTagRunLogDatabase;
    /// <summary>
    /// These optional stores default to null when the container supplies none;
    /// RemoveAllUserReferencesAsync skips each one that is null.
    /// </summary>
    private readonly Oblatix.CyveTor.Server.Authentication.MultiMethod.AuthTokenDatabase? _authTokenDatabase;
    private readonly Oblatix.CyveTor.Server.Authentication.MultiMethod.AuthAuthorizationDatabase? _authAuthorizationDatabase;
    private readonly Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens.ApiTokenDatabase? _apiTokenDatabase;
    private readonly Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages.ApiUsageDatabase? _apiUsageDatabase;
    private readonly Oblatix.CyveTor.Server.Authentication.MultiMethod.DirectoryAccountStateDatabase? _directoryAccountStateDatabase;

    public bool CanEditUsers => true;

    public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase,
        LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase, IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService, PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, ILogger<UserService> logger, TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory, IMultitenancySettings multitenancySettings,
        NotificationService notificationService, IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase, AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory, TimeProvider timeProvider,
        RuntimeContext runtimeContext,
        Oblatix.CyveTor.Server.Ai.Tagging.Logging.AiTagRunLogDatabase aiTagRunLogDatabase,
        Oblatix.CyveTor.Server.Authentication.MultiMethod.AuthTokenDatabase? authTokenDatabase = null,
        Oblatix.CyveTor.Server.Authentication.MultiMethod.AuthAuthorizationDatabase? authAuthorizationDatabase = null,
        Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens.ApiTokenDatabase? apiTokenDatabase = null,
        Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages.ApiUsageDatabase? apiUsageDatabase = null,
        Oblatix.CyveTor.Server.Authentication.MultiMethod.DirectoryAccountStateDatabase? directoryAccountStateDatabase = null)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        _runtimeContext = runtimeContext;
       // The license reader is resolved from the service provider instead of being a constructor
       // parameter; GetRequiredService throws if it is not registered, so construction fails early
       // rather than at the first license check.
       _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _aiTagRunLogDatabase = aiTagRunLogDatabase;
        _authTokenDatabase = authTokenDatabase;
        _authAuthorizationDatabase = authAuthorizationDatabase;
        _apiTokenDatabase = apiTokenDatabase;
        _apiUsageDatabase = apiUsageDatabase;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
    }

    /// <summary>
    /// Missing or already-deleted users are a no-op. Otherwise the deleted flag is persisted before
    /// any cleanup, so a failure partway through leaves a user still marked as deleted, which
    /// RemoveAllDeletedUserReferencesAsync will pick up and clean again.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.Delete");

        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

        // A second DeleteAsync on an already-marked user returns here and does not rerun cleanup;
        // only RemoveAllDeletedUserReferencesAsync retries it.
        if (user == null || user.Deleted)
            return;

        // The returned saved instance, not the local copy, is passed on to cleanup.
        user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

        await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sweeps every user marked as deleted and runs the full reference cleanup for each one in
    /// turn; an exception for one user stops the sweep for the rest.
    /// </summary>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.RemoveAllDeletedUserReferences");

        // IncludeMarkedAsDeleted is switched on so that marked rows are returned at all; the Where
        // below then keeps only those rows.
        var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)
            .ConfigureAwait(false);

        foreach (var deleteUser in allUsers.Where(u => u.Deleted))
            await RemoveAllUserReferencesAsync(deleteUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes each user from the directory one at a time through the private overload; the whole
    /// run has no effect unless the effective authentication type is Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.UpdateNamesFromActiveDirectory");

        foreach (var user in users)
            await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves case-insensitive username clashes among Windows users. In each clashing group, one
    /// user keeps the name and every other user is renamed with an "_old" suffix.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.RenameDuplicateUsernames");

        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Only groups with more than one user survive the filter. For example, "Bob", "bob" and
        // "BOB" form one group of three, while a lone "Alice" is ignored.
        var usersByUsername = allUsers
            .Where(x => x.UserType is "Windows")
            .GroupBy(x => x.Username.MustNotBeNull(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray())
            .Where(x => x.Value.Length > 1);

        foreach (var (username, serverUsers) in usersByUsername)
        {
            // Asking the directory which account currently owns the name only happens under
            // Windows authentication; otherwise the first user in the group is kept.
            var windowsUser = _effectiveAuthenticationTypeReader.Value == "Windows"
                ? _windowsUserFinder.Find(username)
                : null;

            // The kept user is the one whose key matches the directory account. If no directory
            // account is found, or no user in the group matches its key, the first user of the
            // group is kept. GroupBy keeps source order, so this is the first such row returned by
            // GetAllUsersAsync.
            var activeUser = windowsUser == null
                ? serverUsers[0]
                : serverUsers.SingleOrDefault(x => x.UserKey == windowsUser.UserKey) ?? serverUsers[0];

            // Counter for the suffixes. The first renamed user gets "_old", the next "_old1", then
            // "_old2". In the Bob example, if "bob" is kept, the result is "Bob_old" and
            // "BOB_old1", each keeping its own casing.
            var idx = 0;
            foreach (var serverUser in serverUsers.Where(x => x.UserId != activeUser.UserId))
            {
                var newUserName = serverUser.Username + "_old" + (idx == 0 ? "" : idx.ToString());
                // Only the username changes; the display name and user key are passed back
                // unchanged.
                await _userDatabase.SaveAsync(serverUser.Update(newUserName, serverUser.DisplayName, serverUser.UserKey),
                    cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {serverUser.UserId} renamed from {serverUser.Username} to {newUserName}.");

                idx += 1;
            }
        }
    }

    /// <summary>
    /// Resolves each source in input order, each under its own lock acquisition, so the result
    /// array lines up index by index with the sources. The created-or-found flag from each result
    /// is discarded.
    /// </summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUsersAsync)}");

        var users = new List<ServerUser>();

        foreach (var userSource in userSources)
            users.Add((await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false)).ServerUser);

        return users.ToArray();
    }

    /// <summary>
    /// Returns the existing user for the source's type and key, or creates one if none exists. The
    /// second argument of the result is false on the creation path and true on the lookup path.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUserAsync)}");

        // The lookup, the creation and the username sync all run inside the keyed lock. This stops
        // two concurrent calls for the same source on this instance from both seeing no user and
        // saving two rows.
        using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
                   .ConfigureAwait(false))
        {
            var queryUser = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var user = (await _userDatabase.GetAsync(queryUser, cancellationToken).ConfigureAwait(false))
                .SingleOrDefault();

            // CyveTorUser sources never create users on this path; they throw instead, and
            // CreateUserAsync is the creation route for them.
            if (user == null)
            {
                // Manicttime users are not to be created
                if (userSource.GetType() == typeof(CyveTorUser))
                    throw new UserNotFoundException();

                using (Profiler.Task("CreateUser"))
                {
                    // The details lookup is given a 10-second timeout. If it yields null, the new
                    // user gets an empty name and a null email.
                    var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                    // Create user
                    user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "",
                        userDetails?.Name ?? "", userDetails?.Email);

                    // Archive users if those would exceed the license quantity limit
                    var isUserCountBelowLicenseLimit =
                        await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

                    // The user is still created, but archived, when the license has no room. For
                    // example, with a quantity of 5 and 5 non-archived users, the check 5 < 5 is
                    // false, so the new row is saved as archived.
                    if (!isUserCountBelowLicenseLimit)
                        user = user.Archive();

                    user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

                    return new GetOrCreateUserResult(user, false);
                }
            }

            // Keeps the stored username in step with the source, with a null source username
            // treated as empty. Only the username changes; the name and key are kept as they are.
            if (user.Username != (userSource.Username ?? ""))
                user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey),
                    cancellationToken).ConfigureAwait(false);

            return new GetOrCreateUserResult(user, true);
        }
    }

    /// <summary>
    /// Plain lookup without the lock and without creation. It returns null when no user matches,
    /// and SingleOrDefault throws if more than one row shares the type and key.
    /// </summary>
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetAsync)}");

        var queryUser = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var user = (await _userDatabase.GetAsync(queryUser, cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

        return user;
    }

    /// <summary>
    /// Creates a CyveTor user directly. The cast throws for any other source type. The lock secret,
    /// username and email must all be valid, and the lock secret is stored only in encrypted form.
    /// There is no duplicate check and no keyed lock here, and the same license rule as
    /// GetOrCreateUserAsync decides whether the new user is archived.
    /// </summary>
    public async Task<ServerUser?> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(CreateUserAsync)}");

        var user = (CyveTorUser)cyveTorUser;

        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
            throw new ArgumentException("CreateUser arguments are invalid or missing.");

        var encryptedLockSecret = EncryptionHelper.Encrypt(user.LockSecret);
        var serverUser = ServerUser.CreateNew("CyveTor", user.UserKey, user.Username, user.DisplayName, user.Username, null, null, null, encryptedLockSecret, 1);

        // Archive users if those would exceed the license quantity limit
        var isUserCountBelowLicenseLimit =
            await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        if (!isUserCountBelowLicenseLimit)
            serverUser = serverUser.Archive();

        serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

        return serverUser;
    }

    /// <summary>
    /// Completes the unlock of a CyveTor user. All four values must be present, and the supplied
    /// lock secret must equal the decrypted stored one. Null is returned when the user is missing,
    /// has no lock secret, or the secret does not match, so callers cannot tell these cases apart.
    /// </summary>
    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(UnlockUserAsync)}");

        var cyveTorUser = (CyveTorUser)user;

        if (string.IsNullOrEmpty(cyveTorUser.LockSecret) || string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("UnlockUser arguments are missing.");

        // This lookup uses CancellationToken.None, so only the later save reacts to the caller's
        // token.
        var userToLock = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                CancellationToken.None).ConfigureAwait(false))
            .SingleOrDefault();

        // check that user exists
        if (userToLock?.LockSecret == null)
            return null;

        // check that user has correct lock secret
        if (EncryptionHelper.Decrypt(userToLock.LockSecret) != cyveTorUser.LockSecret)
            return null;

        // The password is hashed, not encrypted, while the token and cookie secret are encrypted
        // so they can be decrypted later; Unlock receives these already-protected values.
        var hashedPassword = _passwordHasher.HashPassword(cyveTorUser.Password);
        var encryptedToken = EncryptionHelper.Encrypt(cyveTorUser.Token);
        var encryptedCookieSecret = EncryptionHelper.Encrypt(cyveTorUser.CookieSecret);

        var updatedUser = userToLock.Unlock(hashedPassword, encryptedToken, encryptedCookieSecret);
        var savedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    /// <summary>
    /// Stores a new encrypted lock secret on the user. A user that is already locked simply has its
    /// secret replaced; null is returned only when no user matches.
    /// </summary>
    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(LockUserAsync)}");

        var cyveTorUser = (CyveTorUser)user;

        if (string.IsNullOrEmpty(cyveTorUser.LockSecret))
            throw new ArgumentException("LockUser arguments are missing.");

        var userToLock = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

        // user does not exist
        if (userToLock == null)
            return null;

        var updatedUser = userToLock.Lock(EncryptionHelper.Encrypt(cyveTorUser.LockSecret));
        var savedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    /// <summary>
    /// Sets or clears the primary team; a null primaryTeamId is passed through unchanged. This
    /// method does not check that the team exists or that the user belongs to it.
    /// </summary>
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(SetPrimaryTeamAsync)}");

        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

        if (user == null)
            return null;

        user = user.SetPrimaryTeamId(primaryTeamId);

        var savedUser = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    /// <summary>
    /// Starts a password reset for an unlocked user by storing an encrypted reset secret together
    /// with the supplied reset date. That date drives the one-day expiry in
    /// RemoveAllExpiredPasswordResetsAsync. A user that still has a lock secret gets null back.
    /// </summary>
    public async Task<ServerUser?> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ForgetPasswordAsync)}");

        if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) ||
            cyveTorUser.PasswordResetDate == null)
            throw new ArgumentException("ForgetPassword arguments are missing.");

        var userToLock = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

        // check that user exists
        if (userToLock == null)
            return null;

        // check that user is unlocked
        if (!string.IsNullOrEmpty(userToLock.LockSecret))
            return null;

        var updatedUser = userToLock.ForgetPassword(EncryptionHelper.Encrypt(cyveTorUser.PasswordResetSecret),
            cyveTorUser.PasswordResetDate.Value);
        var savedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    /// <summary>
    /// Finishes a password reset. The stored reset secret must exist and must decrypt to the
    /// supplied secret; after that, the password is hashed and fresh encrypted token and cookie
    /// secret values are applied through ResetPassword.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordAsync)}");

        if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("ResetPassword arguments are missing.");

        var userFromDb = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

        // check that user exists
        if (userFromDb?.PasswordResetSecret == null)
            return null;

        // check that reset secret is correct
        if (EncryptionHelper.Decrypt(userFromDb.PasswordResetSecret) != cyveTorUser.PasswordResetSecret)
            return null;

        var hashedPassword = _passwordHasher.HashPassword(cyveTorUser.Password);
        var encryptedToken = EncryptionHelper.Encrypt(cyveTorUser.Token);
        var encryptedCookieSecret = EncryptionHelper.Encrypt(cyveTorUser.CookieSecret);

        var updatedUser = userFromDb.ResetPassword(hashedPassword, encryptedToken, encryptedCookieSecret);
        var savedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    /// <summary>
    /// Same credential replacement as ResetPasswordAsync but without any reset-secret check; the
    /// only requirement is that a user with the type and key exists.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ResetPasswordHardAsync)}");

        if (string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret))
            throw new ArgumentException("ResetPasswordHard arguments are missing.");

        var userFromDb = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey),
                cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

        // check that user exists
        if (userFromDb == null)
            return null;

        var hashedPassword = _passwordHasher.HashPassword(cyveTorUser.Password);
        var encryptedToken = EncryptionHelper.Encrypt(cyveTorUser.Token);
        var encryptedCookieSecret = EncryptionHelper.Encrypt(cyveTorUser.CookieSecret);

        var updatedUser = userFromDb.ResetPasswordHard(hashedPassword, encryptedToken, encryptedCookieSecret);
        var savedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

   /// <summary>
   /// Changes a user's email according to the user type. For CyveTor users the email also becomes
   /// the username, and CreateUserKey derives a new user key from it, so the user's identity key
   /// changes with the email. For Windows users only the email changes. MultiMethod users can be
   /// edited only when no sign-in method supplies the email. Every other type throws
   /// UserNotFoundException.
   /// </summary>
   public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
{
    using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(ChangeUserEmailAsync)}");

    var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
        .ConfigureAwait(false)).SingleOrDefault();

    if (user == null)
        throw new NotFoundException($"User with id {userId} could not be found.");

    // The MultiMethod branch uses a record copy and stamps its time from
    // SettingsTimeProvider.Current rather than the injected _timeProvider. The guarded case must
    // come before the unguarded "MultiMethod" arm, or it would never be reached.
    user = user.UserType switch
    {
        "CyveTor" => user.Update(email, user.Name,
            CyveTorUser.CreateUserKey(email), email),
        "Windows" => user.Update(user.Username.MustNotBeNull(), user.DisplayName, user.UserKey, email),
        "MultiMethod" when user.EmailSource is null => user with
        {
            Email = email,
            UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc)
        },
        "MultiMethod" => throw new ArgumentValidationException("The email address is supplied by the user's sign-in method."),
        _ => throw new UserNotFoundException()
    };

    // When the user has a password, the stored hash is passed back unchanged while the token and
    // cookie secret are replaced with newly generated encrypted values.
    if (user.Password != null)
        user = user.ResetPasswordHard(user.Password,
            EncryptionHelper.Encrypt(_tokenGenerator.Generate()),
            EncryptionHelper.Encrypt(_tokenGenerator.Generate()));

    // The save ignores the caller's token, so once the new values are computed a cancellation
    // cannot stop them from being written.
    await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
    _logger.LogInformation("User updated: UserId {UserId}, UserKey {UserKey}", user.UserId, user.UserKey);
}

    /// <summary>
    /// Clears reset secrets that are more than one day old or have no date. For example, a reset
    /// dated yesterday at 10:00 is removed at 10:01 today (1 day 1 minute), but one exactly one day
    /// old is kept, because the comparison is strictly greater.
    /// </summary>
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}");

        var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        var outdatedResets =
            allUsers.Where(x =>
                x.PasswordResetSecret != null && (x.PasswordResetDate == null ||
                                                  _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc) -
                                                  x.PasswordResetDate.Value > TimeSpan.FromDays(1)));

        foreach (var outdatedReset in outdatedResets)
            await _userDatabase.SaveAsync(outdatedReset.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a mail delivery error against a user who is still waiting on an emailed link. A
    /// CyveTor user must still carry a lock secret. A MultiMethod user must have a password method
    /// with a pending reset secret. Any other case throws InvalidOperationException, and an unknown
    /// ID throws ArgumentException.
    /// </summary>
    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(SetMailErrorAsync));

        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

        if (user == null)
            throw new ArgumentException($"User with id {userId} could not be found.");

        if (user.UserType == "CyveTor")
        {
            if (string.IsNullOrEmpty(user.LockSecret))
                throw new InvalidOperationException("Invalid user active status.");
        }
        else if (user.UserType == "MultiMethod")
        {
            // The comparison with true turns a null AuthMethods list into false, which then counts
            // as not resettable.
            var isResettable = user.AuthMethods?.Any(method => method is { MethodType: "password", PasswordResetSecret: not null }) == true;
            if (isResettable == false)
                throw new InvalidOperationException("The user has no outstanding password link.");
        }
        else
        {
            throw new InvalidOperationException("Invalid user type");
        }

        user = user.SetMailError(mailError);

        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up the directory account by treating the user's key as a security ID. Nothing happens
    /// outside Windows authentication or when no account is found.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.UpdateNameFromActiveDirectory");

        var windowsUser = _effectiveAuthenticationTypeReader.Value == "Windows"
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;

        // update names
        if (windowsUser != null)
        {
            // Directory details get a 30-second timeout; a null result leaves the stored name and
            // email in place.
            var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);


            // A save happens only when something differs. A null directory name or email never
            // counts as a change, but the username is always compared against the directory value.
            if ((userDetails?.Name != null && user.DisplayName != userDetails.Name) || 
                user.Username != windowsUser.Username || 
                (userDetails?.Email != null && user.Email != userDetails.Email))
            {
                await _userDatabase.SaveAsync(
                    user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName,
                        user.UserKey, userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Removes everything tied to a user and deletes the user row last. The outer scope runs as the
    /// user with no permissions, and nested scopes grant only the operations that particular stores
    /// require.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.RemoveAllUserReferences");

        using (_userContextScopeFactory.CreateWithNoPermissions(user))
        {
            // timelines
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            // roles
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

            // This using has no braces, so the permission scope covers only the single leave
            // deletion that follows it.
            using (_userContextScopeFactory.CreateWithPermissions(user, [Operation.PreviewUserTimeOfAbsenceList]))
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

            // Must be deleted before users
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // Annual leaves are fetched in full and filtered in memory; each deletion ignores the
            // caller's token.
            using (_userContextScopeFactory.CreateWithPermissions(user, [Operation.UserAdministration]))
            {
                // delete annual leaves
                var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                    .Where(al => al.UserId == user.UserId)
                    .ToArray();

                foreach (var al in annualLeaves)
                    await _annualLeaveDatabase.DeleteAsync(al.Id, CancellationToken.None).ConfigureAwait(false);
            }

            {
                // team productivity assignments
                if (_multitenancySettings.Enabled)
                {
                    using (_userContextScopeFactory.CreateWithPermissions(user, [Operation.CategoriesAdministration, Operation.UserAdministration]))
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    updater.DeleteAll();
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // Every team is loaded, but only teams that actually contain the user are
                // rewritten.
                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    if (team.Members.Any(m => m.UserId == user.UserId))
                        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }

                // custom work times settings
                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

                // screenshots
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken)
                    .ConfigureAwait(false);

                // global settings
                using (var globalUpdater = await _globalAppSettings
                    .GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken)
                    .ConfigureAwait(false))
                {
                    foreach (var rootKey in globalUpdater.GetAllRootKeys())
                        globalUpdater.Delete(rootKey);

                    globalUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                    await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                if (!_multitenancySettings.Enabled)
                {
                    using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    // Removes only assignments whose assignee is a user with this ID; assignments
                    // to other assignee types remain.
                    updater.DeleteRange(a => a.Key.Assignee is { Type: AssigneeType.User } && a.Key.Assignee.Id == user.UserId);
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // Authentication tokens, authorizations, API tokens, and API usages
            if (_authTokenDatabase is not null)
                await _authTokenDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            if (_authAuthorizationDatabase is not null)
                await _authAuthorizationDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            if (_apiTokenDatabase is not null)
                await _apiTokenDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            if (_apiUsageDatabase is not null)
                await _apiUsageDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            // Directory account state
            if (_directoryAccountStateDatabase is not null)
                foreach (var method in user.AuthMethods ?? new ReadOnlyEquatableList<ServerUserAuthMethod>(Array.Empty<ServerUserAuthMethod>()))
                    await _directoryAccountStateDatabase.DeleteAsync(method.MethodType, method.ExternalKey, cancellationToken).ConfigureAwait(false);

            // Ai tagging
            await _aiTagRunLogDatabase.DeleteByUserIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            // user
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes the user's entries from the custom work-time settings. The updater scope follows the
    /// multitenancy flag in the current settings snapshot, not _multitenancySettings. The caller's
    /// token is not passed when opening the updater. When the user owns no entries, the method
    /// returns without committing.
    /// </summary>
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();

        using var updater = settings.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync()
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

        var workTimes = updater.GetWorkTimeCustomWorkTime();
        var workTimesForUser = workTimes.Where(x => x.OwnerId == userId).ToArray();

        if (!workTimesForUser.Any())
            return;

        workTimes.RemoveRange(workTimesForUser);
        updater.SetWorkTimeCustomWorkTime(workTimes);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes each timeline owned by the user, one at a time, passing "DeleteUser" as the reason
    /// argument.
    /// </summary>
    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(x => x.OwnerId == userId);

        foreach (var timeline in timelines)
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the given values in a CyveTorUser without validating them; validation happens in the
    /// methods that consume the source.
    /// </summary>
    public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null,
        string? token = null, string? cookieSecret = null, string? lockSecret = null,
        string? passwordResetSecret = null)
    {
        return new CyveTorUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <summary>
    /// Re-reads the user by type and key instead of trusting the passed instance, so the
    /// deactivation is applied to the stored state. The null-forgiving operator assumes UserType is
    /// set.
    /// </summary>
    public async Task<ServerUser?> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var user = (await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType!, serverUser.UserKey), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

        // check that user exists
        if (user == null)
            return null;

        var updatedUser = user.Deactivate();
        var savedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);

        return savedUser;
    }

    /// <summary>
    /// Counts non-archived users against the license quantity. When there is no license, the limit
    /// is 1. For example, with no license, zero users gives 0 &lt; 1, which is true, while one user
    /// gives 1 &lt; 1, which is false. Each call runs a full user query.
    /// </summary>
    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var license = await _licenseReader.GetCurrentAsync(cancellationToken).ConfigureAwait(false);

        var existingOperationalUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with{ IncludeArchived = false }, cancellationToken)
            .ConfigureAwait(false);

        var isUserCountBelowLicenseLimit =
            existingOperationalUsers.Length < (license?.Data.Quantity ?? 1);

        return isUserCountBelowLicenseLimit;
    }

    /// <summary>
    /// Runs one license check for the whole batch and shares the builder across all users.
    /// ToDictionary throws if two users share an ID.
    /// </summary>
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var isUserCountBelowLicenseLimit =
            await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            _effectiveAuthenticationTypeReader, currentUserId, isUserCountBelowLicenseLimit));

        return users.ToDictionary(u => u.UserId, u => usersOperationBuilder.GetAllowedOperations(u));
    }

    /// <summary>
    /// Builds the same operations set as GetAllowedOperationsAsync for a single user, then tests
    /// whether it contains the requested operation.
    /// </summary>
    public async Task<bool> CheckAllowedOperationsAsync(
        ServerUser user, int currentUserId, ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken = default)
    {
        var isUserCountBelowLicenseLimit =
            await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            _effectiveAuthenticationTypeReader, currentUserId, isUserCountBelowLicenseLimit));

        return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }
}
