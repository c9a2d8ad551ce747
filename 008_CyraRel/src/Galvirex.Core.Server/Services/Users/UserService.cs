/*
 * Manages server user records by delegating to the user database and keeping them in step with
 * Windows directory data. Directory sync and duplicate-username cleanup look each user up through
 * the Windows user finder, rewrite names, emails or enabled state, and record each change as
 * server role history attributed to the data migration tool user. Get-or-create and lookup share
 * one username-keyed async lock, so a check-then-insert for a name cannot interleave with another
 * call for the same name. Deletion, locking, unlocking and primary-team changes are thin logged
 * wrappers over the database.
 */
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server.Authentication.MultiMethod;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiTokens;
using Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;
using Oblatix.CyveTor.Server.Authentication;
using System.Runtime.Versioning;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.DAL;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.Authorization;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.UiHandlers.Admin.Users;
using Oblatix.CyveTor.Server.UiHandlers.App.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Authorization;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Authorization.PolicyProviders;
using Oblatix.CyveTor.Shared.Diagnostics;
using Oblatix.CyveTor.Shared.Diagnostics.Performance;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Ai.Tagging.Logging;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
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
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    /// <summary>
    /// Fixed to true, so callers are always told users can be edited.
    /// </summary>
    public bool CanEditUsers => true;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly TimeProvider _timeProvider;
    private readonly RuntimeContext _runtimeContext;
    private readonly IAppLicenseReader _licenseReader;
    private readonly AiTagRunLogDatabase _aiTagRunLogDatabase;
    /// <summary>
    /// Keyed by username and shared by GetOrCreateUserAsync and GetAsync, so calls for the same
    /// username run one at a time while calls for different usernames do not block each other.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);
    private readonly AuthTokenDatabase _authTokenDatabase;
    private readonly AuthAuthorizationDatabase _authAuthorizationDatabase;
    private readonly ApiTokenDatabase _apiTokenDatabase;
    private readonly ApiUsageDatabase _apiUsageDatabase;
    private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;

    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider,
        RuntimeContext runtimeContext,
        AiTagRunLogDatabase aiTagRunLogDatabase,
        AuthTokenDatabase? authTokenDatabase = null,
        AuthAuthorizationDatabase? authAuthorizationDatabase = null,
        ApiTokenDatabase? apiTokenDatabase = null,
        ApiUsageDatabase? apiUsageDatabase = null,
        DirectoryAccountStateDatabase? directoryAccountStateDatabase = null)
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
        // Resolved from the container inside the constructor, so a missing registration makes
        // GetRequiredService throw at construction rather than at first use.
        _licenseReader = serviceProvider.GetRequiredService<IAppLicenseReader>();
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        _runtimeContext = runtimeContext;
        _aiTagRunLogDatabase = aiTagRunLogDatabase;
        _authTokenDatabase = authTokenDatabase!;
        _authAuthorizationDatabase = authAuthorizationDatabase!;
        _apiTokenDatabase = apiTokenDatabase!;
        _apiUsageDatabase = apiUsageDatabase!;
        _directoryAccountStateDatabase = directoryAccountStateDatabase!;
    }

    /// <summary>
    /// Deletes user from database by removing all references to the user and the user itself.
    /// </summary>
    /// <param name="userId">User id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // The activity is tagged with the user id and is disposed when the method ends, through
        // await using.
        await using var _ = this.Log().StartActivity(new
        {
            UserId = userId
        });

        await _userDatabase.DeleteAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        await using var _ = this.Log().StartActivity();

        await _userDatabase.RemoveAllDeletedUserReferencesAsync(cancellationToken);
    }

    /// <summary>
    /// Marked Windows-only for platform analyzers, because each step relies on the Windows user
    /// finder.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Captured by the status callback, so each status report shows progress as of that moment;
        // with 3 of 12 users done, integer division gives "Processing users 3/12 - 25%".
        int processedCount = 0;
        await using var _ = this.Log().StartActivity(activity =>
        {
            activity.Status($"Processing users {processedCount}/{users.Count()} - {(processedCount * 100 / users.Count())}% ");
            activity.AddCountMetric("users", processedCount, users.Count());
        });

        // Resolved once before the loop as the history actor when the data migration tool user is
        // absent; if the runtime's own user is missing, the method throws before any user is
        // processed.
        var userFallback = await _userDatabase.GetAsync(_runtimeContext.Self.Username, cancellationToken) ??
            throw new Exception($"Unexpected error when resolving user fallback. Failed to resolve user {_runtimeContext.Self.Username} from database.");

        foreach (var user in users)
        {
            // Incremented before the skip checks, so skipped users still count toward the reported
            // progress.
            processedCount++;

            // Only Windows users that are not temporary and have a username are synced; all others
            // are passed over with no state written.
            if (!user.IsWindowsUser() || user.IsTempUser() || user.Username == null)
            {
                continue;
            }

            // If we receive an invalid username (e.g. "-", or "--bad-username,".) but with a valid userId from identity
            // then the user can't be looked up by name and we use the user's db id to look up name instead
            string usernameToLookup =
                !string.IsNullOrWhiteSpace(user.Username) && Regex.IsMatch(user.Username, @"^[a-zA-Z0-9._-]+$")
                ? user.Username
                : user.Id.ToString();

            // A name such as "ann smith" fails the pattern because of its space, so for a user
            // with id 42 the finder is queried with "42".
            var windowsUserSearchByUsername = _windowsUserFinder.FindWindowsUser(usernameToLookup);
            // Built before the branch so it is stored in either case; the disabled flag is true
            // only when the account is found and not enabled, so a missing account is never also
            // marked disabled.
            var directoryAccountState = new DirectoryAccountState(
                user.Id,
                windowsUserSearchByUsername.Found,
                windowsUserSearchByUsername.Found && !windowsUserSearchByUsername.Enabled,
                windowsUserSearchByUsername.LastFailureReason);

            // For an account that is not found, only the directory state is stored; the user
            // record itself is left as is.
            if (!windowsUserSearchByUsername.Found)
            {
                await _directoryAccountStateDatabase.UpsertAsync(directoryAccountState, cancellationToken);
                continue;
            }

            foreach (var teamMembership in await _teamDatabase.GetActiveTeamMembershipsForUserAsync(user, cancellationToken))
            {
                await _teamDatabase.RemoveMembershipAsync(user.Id, teamMembership.TeamId,
                    $"Removed user from the team by updating user details from Active Directory scheduled task. Did not find group with ID {teamMembership.ActiveDirectoryGroupId} in currently synced groups of user {user.Username}.", cancellationToken);
            }

            // An update and a history row are written only when at least one of username, first
            // name, last name or email differs, so unchanged users cost no writes.
            if (!IsUserNameEqual(user.Username, windowsUserSearchByUsername.Username) ||
                user.Firstname != windowsUserSearchByUsername.Firstname ||
                user.Lastname != windowsUserSearchByUsername.Lastname ||
                user.Email != windowsUserSearchByUsername.Email)
            {
                // The record copy keeps every other field, such as id and enabled state, and
                // replaces just the four directory fields.
                var updatedUser = user with
                {
                    Username = windowsUserSearchByUsername.Username,
                    Firstname = windowsUserSearchByUsername.Firstname,
                    Lastname = windowsUserSearchByUsername.Lastname,
                    Email = windowsUserSearchByUsername.Email,
                };
                // If the directory username already belongs to another row, the unique constraint
                // fails, the error is logged and no history is written, because the history insert
                // comes after the update; the loop then moves on to the next user.
                try
                {
                    updatedUser = await _userDatabase.UpdateAsync(updatedUser, cancellationToken);

                    // The history actor is the data migration tool user when it exists, otherwise
                    // the fallback user resolved before the loop.
                    await _serverRoleDatabase.InsertHistoryAsync(new ServerRoleHistory(
                        updatedUser.Id,
                        await _userDatabase.GetAsync(ServerUserId.KnownUsers.DataMigrationTool, cancellationToken) ?? userFallback,
                        null,
                        DateTime.UtcNow,
                        $"Updated the user with Windows search result"
                    ), cancellationToken);
                }
                catch (UniqueConstraintException exception)
                {
                    this.Log().LogError(exception, "Could\'t update user username, firstname, lastname or email");
                }
            }

            // Runs after any update attempt, so a found user's directory state is stored whether
            // or not the detail update succeeded.
            await _directoryAccountStateDatabase.UpsertAsync(directoryAccountState, cancellationToken);
        }
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        await using var _ = this.Log().StartActivity();

        // Each pass re-reads the duplicates, because renames and updates in the previous pass
        // change which usernames still collide.
        int batchId = 0;
        // Holds every id seen in any pass, stored as strings; it ends the loop once a pass brings
        // no new ids.
        var handledUserIds = new HashSet<string>();
        while (true)
        {
            batchId++;

            var duplicateUsers = await _userDatabase.GetDuplicateUsernamesAsync(cancellationToken);
            int handledCountBefore = handledUserIds.Count;
            handledUserIds.UnionWith(duplicateUsers.Select(x => x.Id.ToString()));
            // Stops when no duplicates remain or when a pass returns only ids already handled. For
            // example, pass 1 returns ids 5 and 9 and renaming 5 resolves it; pass 2 returns 9 and
            // 12, and 12 is new, so work continues; pass 3 returns only 9, the set size is
            // unchanged, and the loop ends.
            if (duplicateUsers.Length == 0 || handledUserIds.Count == handledCountBefore) break;

            this.Log().LogWarning("Found {Count} duplicate usernames in the state after renaming and updating for batch {BatchId}. They are first/last " +
                    "name and username combinations: {Combinations}.", duplicateUsers.Length, batchId, string.Join(", ", duplicateUsers.Select(x => $"{x.Firstname} {x.Lastname} ({x.Username}), ")));

            foreach (var user in duplicateUsers)
            {
                var windowsUser = _windowsUserFinder.FindWindowsUser(user.Username, true);
                // The user counts as gone from the directory when no account is found or the
                // account found has a different username, compared ignoring case.
                if (!windowsUser.Found || !string.Equals(windowsUser.Username, user.Username, StringComparison.OrdinalIgnoreCase))
                {
                    // An enabled user is disabled and renamed by appending its id, so "jdoe" with
                    // id 17 becomes "jdoe (17)" and no longer shares the name; its claims are
                    // replaced by a serialized unauthorized request carrying the reason.
                    if (user.Enabled)
                    {
                        string newUsername = $"{user.Username} ({user.Id})";
                        this.Log().LogWarning("Disabling user {Username} ({Firstname} {Lastname}) id {UserId} and renaming username to {NewUsername} since it is a duplicate in the database and was not found during synchronization. It was probably removed from Active Directory.", user.Username, user.Firstname, user.Lastname, user.Id, newUsername);
                        var unauthorizedRequest = new UserIsAuthorizedRequest(false, null, $"User {user.Username} was disabled since it is a duplicate in the database and was not found during synchronization. It was probably removed from Active Directory.");
                        var updatedUser = user with { ClaimsJson = unauthorizedRequest.ToJson(), Enabled = false, Username = newUsername };
                        await _userDatabase.UpdateAsync(updatedUser, cancellationToken);

                        // The history text tells apart the case where an account was found under
                        // another username from the case where none was found.
                        await _serverRoleDatabase.InsertHistoryAsync(new ServerRoleHistory(
                            updatedUser.Id,
                            await _userDatabase.GetAsync(ServerUserId.KnownUsers.DataMigrationTool, cancellationToken),
                            null,
                            DateTime.UtcNow,
                            $"Renamed the user {user.Username} to {newUsername} because the user is no longer found in AD ({(windowsUser.Found ? windowsUser.Username : "found but differs from queried username")})"
                        ), cancellationToken);
                    }
                    else
                    {
                        // An already disabled duplicate is left unchanged, though its id still
                        // counts as handled for the loop exit check.
                        this.Log().LogWarning("Won\'t mark user {Username} ({Firstname} {Lastname}) id {UserId} as not found and temporarily disable it since it is already disabled.", user.Username, user.Firstname, user.Lastname, user.Id);
                    }

                    continue;
                }

                // When the directory account matches but its details differ, the details are
                // updated and the user skips the membership step through continue.
                if (user.Firstname != windowsUser.Firstname || user.Lastname != windowsUser.Lastname || user.Email != windowsUser.Email)
                {
                    var updatedUserWithNewDetails = user with { Firstname = windowsUser.Firstname, Lastname = windowsUser.Lastname, Email = windowsUser.Email };
                    try
                    {
                        updatedUserWithNewDetails = await _userDatabase.UpdateAsync(updatedUserWithNewDetails, cancellationToken);

                        await _serverRoleDatabase.InsertHistoryAsync(new ServerRoleHistory(
                            updatedUserWithNewDetails.Id,
                            await _userDatabase.GetAsync(ServerUserId.KnownUsers.DataMigrationTool, cancellationToken),
                            null,
                            DateTime.UtcNow,
                            $"Updated the user with Windows search result determining duplicate detection"
                        ), cancellationToken);

                        this.Log().LogWarning("Updated user {Username} ({Firstname} {Lastname}) details.", user.Username, windowsUser.Firstname, windowsUser.Lastname);
                        continue;
                    }
                    catch (UniqueConstraintException exception)
                    {
                        // After a unique constraint failure control falls through, but the check
                        // below is false because the details still differ, so nothing more happens
                        // for this user.
                        this.Log().LogError(exception, "Could\'t update user username, firstname, lastname or email");
                    }
                }

                // Reached only when the stored details already match the directory account.
                if (user.Firstname == windowsUser.Firstname && user.Lastname == windowsUser.Lastname && user.Email == windowsUser.Email)
                {
                    foreach (var teamMembership in await _teamDatabase.GetActiveTeamMembershipsForUserAsync(user, cancellationToken))
                    {
                        await _teamDatabase.RemoveMembershipAsync(user.Id, teamMembership.TeamId,
                            $"Removed user from the team by RenameDuplicateUsernamesAsync(). Did not find group with ID {teamMembership.ActiveDirectoryGroupId} in currently synced groups of user {user.Username}.", cancellationToken);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sources are resolved one after another through GetOrCreateUserAsync, so each one gets the
    /// per-username lock; results keep the input order and the new-user flag is dropped.
    /// </summary>
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var users = new List<ServerUser>();
        await using var _ = this.Log().StartActivity(new
        {
            UserSources = userSources
        });

        foreach (var userSource in userSources)
        {
            users.Add((await this.GetOrCreateUserAsync(userSource, cancellationToken)).User);
        }

        return [.. users];
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Only Windows and internal sources are handled; any other source type falls through to
        // the exception below.
        if (userSource.IsWindowsUser() || userSource.IsInternalUser())
        {
            // Lookup and insert run inside the lock for this username, so two concurrent calls for
            // one new name create it only once, and the second call gets the existing row with
            // IsNewUser false.
            return await _getOrCreateUserLock.Execute(userSource.Username, async () =>
            {
                ServerUser? user = await _userDatabase.GetAsync(userSource, cancellationToken);

                if (user != null)
                {
                    return new GetOrCreateUserResult(user, IsNewUser: false);
                }

                // The finder is queried only when a Windows user has to be created; internal users
                // are built from the source alone.
                var windowsUser = userSource.IsWindowsUser() ? _windowsUserFinder.FindWindowsUser(userSource.Username) : null;
                ServerUser cyveTorUser = userSource.IsInternalUser()
                    ? ServerUser.CreateFromInternalUser(userSource)
                    : ServerUser.CreateFromWindowsUser(windowsUser!);

                user = await this.CreateUserAsync(cyveTorUser, cancellationToken);
                return new GetOrCreateUserResult(user, IsNewUser: true);
            });
        }

        throw new InvalidOperationException("Could not get");
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // The activity records the username and source type of the lookup.
        await using var _ = this.Log().StartActivity(new
        {
            userSource.Username,
            userSource.UserSourceType
        });

        //without transaction isolation another thread might create a user just after we have checked it doesn't exist but before we tried to create it
        var user = await _getOrCreateUserLock.Execute(userSource.Username, async () => await _userDatabase.GetAsync(userSource, cancellationToken));
        return user;
    }

    /// <summary>
    /// Inserts without taking the username lock, so callers that use this directly get none of the
    /// duplicate protection that GetOrCreateUserAsync provides.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        await using var _ = this.Log().StartActivity(new
        {
            Username = cyveTorUser.Username
        });

        var user = await _userDatabase.InsertAsync(cyveTorUser, cancellationToken);

        return user;
    }

    /// <summary>
    /// Delegates to the database and returns the user record it gives back after unlocking.
    /// </summary>
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        await using var _ = this.Log().StartActivity(new
        {
            User = user
        });
        return await _userDatabase.UnlockUser(user, cancellationToken);
    }
    /// <summary>
    /// Delegates to the database and returns the user record it gives back after locking.
    /// </summary>
    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        await using var _ = this.Log().StartActivity(new
        {
            User = user
        });
        return await _userDatabase.LockUser(user, cancellationToken);
    }

    /// <summary>
    /// The team id is passed to the database unchanged, including null, and the database's returned
    /// user is handed back.
    /// </summary>
    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        await using var _ = this.Log().StartActivity(new
        {
            UserId = userId,
            PrimaryTeamId = primaryTeamId
        });

        return await _userDatabase.SetPrimaryTeamAsync(userId, primaryTeamId, cancellationToken);
    }
}
