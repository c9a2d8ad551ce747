/*
 * Moves the server from the old one-method sign-in to the multi-method one, once, when the global
 * settings hold a pending switch with the previous authentication type. ApplyAsync maps that type
 * to a method type and converts every legacy user in the user cache in one batch update, clearing
 * the emails the duplicate-email helper reports. It then rewrites the global settings in a single
 * commit, which also deletes the pending switch and any recorded failure. Failures that leave
 * users unconverted are logged and stored in the settings by RecordFailureAsync rather than
 * thrown, and the pending switch is left in place.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Users.Caching;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>Applies the one-time move from the old one-method sign-in system to the new one.</summary>
public class SignInSystemSwitchService
{
    readonly GlobalAppSettings _appSettings;
    readonly IUserDatabase _userDatabase;
    readonly UserCache _userCache;
    readonly ILogger<SignInSystemSwitchService> _logger;

    /// <summary>Creates the service.</summary>
    public SignInSystemSwitchService(GlobalAppSettings appSettings, IUserDatabase userDatabase, UserCache userCache, ILogger<SignInSystemSwitchService> logger)
    {
        _appSettings = appSettings;
        _userDatabase = userDatabase;
        _userCache = userCache;
        _logger = logger;
    }

    /// <summary>Performs the switch when one is pending.</summary>
    public async Task ApplyAsync(CancellationToken cancellationToken)
    {
        // A null type means no switch is pending, so the method returns without reading users or
        // writing settings.
        var previousType = _appSettings.GetSnapshotForGlobalScope().GetPendingSignInSystemSwitchPreviousType();
        if (previousType == null)
            return;

        // An unmapped type is stored as a failure, and the pending switch stays in the settings.
        var methodType = LegacyMethodTypes.GetMethodType(previousType);
        if (methodType == null)
        {
            await RecordFailureAsync($"Authentication type '{previousType}' cannot be moved to the new sign-in system.", cancellationToken).ConfigureAwait(false);
            return;
        }

        var users = _userCache.Users;
        // Only legacy users are converted. When none are left, for example after an earlier batch
        // that committed, the conversion is skipped and the settings update below still runs.
        var legacyUsers = users.Where(LegacyUserConverter.IsLegacy).ToArray();
        if (legacyUsers.Length > 0)
        {
            // All cached users are passed, not only legacy ones. Entries that are not legacy users
            // change nothing in the batch and only appear in the warning below.
            var usersLosingEmail = DuplicateProfileEmailsHelper.GetUsersLosingEmail(users);
            var userIdsLosingEmail = usersLosingEmail.Select(a => a.UserId).ToHashSet();

            try
            {
                var converted = legacyUsers
                    .Select(LegacyUserConverter.Convert)
                    .Select(a => userIdsLosingEmail.Contains(a.UserId) ? a with { Email = null } : a)
                    .ToArray();
                await _userDatabase.UpdateBatchAsync(converted, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                ServerUser[] currentUsers;
                try
                {
                    // The database is read again to learn whether the failed batch was committed
                    // anyway.
                    currentUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception stateReadException) when (stateReadException is not OperationCanceledException)
                {
                    // Cancellation is not caught here, so it propagates unchanged.
                    throw new AggregateException("The user conversion failed and its commit state could not be determined.", exception, stateReadException);
                }
                var currentUsersById = currentUsers.ToDictionary(a => a.UserId);
                // When every legacy user is now stored in non-legacy form, the batch took effect
                // despite the error. The original exception is then rethrown and the settings are
                // not touched. A legacy user missing from the database counts as not converted.
                if (legacyUsers.All(a => currentUsersById.TryGetValue(a.UserId, out var current) && !LegacyUserConverter.IsLegacy(current)))
                    throw;

                _logger.LogError(exception, "The move to the new sign-in system failed while converting users.");
                await RecordFailureAsync($"The existing users could not be converted: {exception.Message}", cancellationToken).ConfigureAwait(false);
                return;
            }

            if (usersLosingEmail.Length > 0)
                _logger.LogWarning("The move to the new sign-in system removed a shared profile email from these users: {Users}", string.Join(", ", usersLosingEmail.Select(a => $"{a.UserId} {a.Email}")));
        }

        // Every settings change below goes onto one updater and is committed together. Deleting
        // the pending switch happens only on this success path.
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetResolvedAuthenticationType("MultiMethod");
        updater.SetAuthMethodEnabled("password", methodType == "password");
        updater.SetAuthMethodEnabled("windows", methodType == "windows");
        updater.SetAuthMethodEnabled("entra", false);
        updater.SetDefaultAuthMethod(methodType);
        // Clears the fixed username, password and access token from the deployment content, or
        // does nothing when there is no server section.
        RemoveFixedDeploymentUser(updater);
        updater.DeletePendingSignInSystemSwitch();
        updater.DeleteSignInSystemSwitchFailure();
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    static void RemoveFixedDeploymentUser(IGlobalAppSettingsUpdater updater)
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
    /// Logs the failure and stores its message in its own commit, so a later ApplyAsync call sees
    /// the same pending switch again.
    /// </summary>
    async Task RecordFailureAsync(string failure, CancellationToken cancellationToken)
    {
        _logger.LogError("The move to the new sign-in system failed: {Failure}", failure);
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetSignInSystemSwitchFailure(failure);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
