/*
 * Runs a pending switch to the MultiMethod sign-in system. It maps the previous authentication
 * type to a method type and converts the legacy users in the cache in one batch update. Only after
 * that does it rewrite the global settings in a single commit, enabling that one method and
 * clearing the deployment credentials and the pending marker. If conversion fails, the database is
 * re-read to tell a failed commit from a lost confirmation. RecordFailureAsync never deletes the
 * pending marker, so the next ApplyAsync tries again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// Applies a move to the new sign-in system recorded by a previous instance: converting the
/// existing users and only then committing the new system, so an authentication change takes
/// effect only when the saved configuration is in place. Failures are recorded in the global
/// settings.
public class SignInSystemSwitchService
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly UserCache _userCache;
    private readonly ILogger<SignInSystemSwitchService> _logger;

    public SignInSystemSwitchService(GlobalAppSettings appSettings,
                                     IUserDatabase userDatabase,
                                     UserCache userCache,
                                     ILogger<SignInSystemSwitchService> logger)
    {
        _appSettings = appSettings;
        _userDatabase = userDatabase;
        _userCache = userCache;
        _logger = logger;
    }

    public async Task ApplyAsync(CancellationToken cancellationToken)
    {
        // A null previous type means no switch is pending, and nothing is done.
        var settings = _appSettings.GetSnapshotForGlobalScope();
        var previousType = settings.GetPendingSignInSystemSwitchPreviousType();
        if (previousType == null)
            return;
        // A type with no method mapping records a failure and leaves the settings unchanged.
        var methodType = LegacyMethodTypes.GetMethodType(previousType);
        if (methodType == null)
        {
            await RecordFailureAsync($"Authentication type '{previousType}' cannot be moved to the new sign-in system.", cancellationToken).ConfigureAwait(false);
            return;
        }
        // Users are taken from the cache, not re-read from the database.
        var users = _userCache.Users;
        var legacyUsers = users.Where(LegacyUserConverter.IsLegacy).ToArray();
        // With no legacy users left, the code goes straight to committing the settings.
        if (legacyUsers.Length > 0)
        {
            // A shared profile email cannot bind existing users safely, so only their
            // profile emails are dropped; their methods keep working unchanged.
            var usersLosingEmail = DuplicateProfileEmailsHelper.GetUsersLosingEmail(users);
            // Only users in the converted batch are matched against these ids, and only their
            // Email is set to null.
            var userIdsLosingEmail = usersLosingEmail.Select(user => user.UserId).ToHashSet();
            try
            {
                await _userDatabase.UpdateBatchAsync(
                    legacyUsers.Select(LegacyUserConverter.Convert)
                        .Select(user => userIdsLosingEmail.Contains(user.UserId) ? user with { Email = null } : user)
                        .ToArray(),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The database is re-read so its committed state, not the cache, decides how to
                // handle the failure.
                ServerUser[] currentUsers;
                try
                {
                    currentUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception queryException) when (queryException is not OperationCanceledException)
                {
                    // Both exceptions are kept, so the original conversion error is not lost.
                    throw new AggregateException("The user conversion failed and its commit state could not be determined.", exception, queryException);
                }

                // The update is one database transaction: if every legacy user is already
                // converted, the commit reached the database and the failure was on the
                // confirmation side, so it is rethrown rather than recorded as a failed move.
                var currentUsersById = currentUsers.ToDictionary(user => user.UserId);
                // For example, a legacy user missing from the re-read, or still legacy in it,
                // means the commit did not land, so the failure is recorded.
                if (legacyUsers.All(user => currentUsersById.TryGetValue(user.UserId, out var currentUser) && !LegacyUserConverter.IsLegacy(currentUser)))
                    throw;
                _logger.LogError(exception, "The move to the new sign-in system failed while converting users.");
                await RecordFailureAsync($"The existing users could not be converted: {exception.Message}", cancellationToken).ConfigureAwait(false);
                return;
            }
            if (usersLosingEmail.Length > 0)
            {
                // Logs each affected user's id with the email it had in the cache before removal.
                _logger.LogWarning(
                    "The move to the new sign-in system removed a shared profile email from these users: {Users}",
                    string.Join(", ", usersLosingEmail.Select(user => $"{user.UserId} {user.Email}")));
            }
        }
        // Settings change only after the users are converted, and every change below lands in one
        // commit.
        using (var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
        {
            updater.SetResolvedAuthenticationType("MultiMethod");
            // Exactly the mapped method among password and windows is enabled and made default,
            // and entra is turned off. A previous type mapped to "password" leaves password on and
            // windows off.
            updater.SetAuthMethodEnabled("password", methodType == "password");
            updater.SetAuthMethodEnabled("windows", methodType == "windows");
            updater.SetAuthMethodEnabled("entra", false);
            updater.SetDefaultAuthMethod(methodType);
            RemoveFixedDeploymentUser(updater);
            // Deleting the pending switch and any old failure in the same commit stops a completed
            // switch from running again.
            updater.DeletePendingSignInSystemSwitch();
            updater.DeleteSignInSystemSwitchFailure();
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Clears the username, password and access token of the deployment's server section. Without a
    /// deployment or server section, nothing changes.
    /// </summary>
    private static void RemoveFixedDeploymentUser(IGlobalAppSettingsUpdater updater)
    {
        var deployment = updater.GetDeploymentContent();
        if (deployment?.Server == null)
            return;
        deployment.Server.Username = null;
        deployment.Server.Password = null;
        deployment.Server.AccessToken = null;
        updater.SetDeploymentContent(deployment);
    }

    /// <summary>
    /// Logs and commits only the failure text; the pending switch stays for the next attempt.
    /// </summary>
    private async Task RecordFailureAsync(string failure, CancellationToken cancellationToken)
    {
        _logger.LogError("The move to the new sign-in system failed: {Failure}", failure);
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetSignInSystemSwitchFailure(failure);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
