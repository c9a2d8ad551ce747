/*
 * Clears the stored account status of directory users for each directory sign-in method whose
 * provider reports that it does not check account status. ClearAsync gets those method types from
 * the registry, logs each one, and loads all directory account states. It then saves each matching
 * entry with its status and reason set to null and stamped with the current UTC time. Nothing is
 * loaded when no method has the check off.
 */
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>Removes the account status of every user whose account status check is off.</summary>
public class UncheckedAccountStatusClearService
{
    readonly AuthMethodRegistry _authMethodRegistry;
    readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
    readonly TimeProvider _timeProvider;
    readonly ILogger<UncheckedAccountStatusClearService> _logger;

    /// <summary>Creates the service.</summary>
    public UncheckedAccountStatusClearService(
        AuthMethodRegistry authMethodRegistry,
        DirectoryAccountStateDatabase directoryAccountStateDatabase,
        TimeProvider timeProvider,
        ILogger<UncheckedAccountStatusClearService> logger)
    {
        _authMethodRegistry = authMethodRegistry;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Removes the account status of every user whose account status check is off.</summary>
    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        // For example, if the directory types are windows and entra and only entra's provider has
        // ChecksAccountStatus false, methodTypes is [entra].
        var methodTypes = _authMethodRegistry.GetDirectoryMethodTypes().Where(a => !_authMethodRegistry.GetDirectoryProvider(a).ChecksAccountStatus).ToArray();
        if (methodTypes.Length == 0)
            return;

        foreach (var methodType in methodTypes)
            _logger.LogInformation("The account status check of the {MethodType} sign-in method is off.", methodType);

        var users = await _directoryAccountStateDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // One timestamp is shared by every save in this run.
        var clearTime = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
        // Entries are saved one at a time, so a failure partway through leaves the earlier saves
        // in place.
        foreach (var user in users.Where(a => HasAccountStatus(a, methodTypes)))
            await _directoryAccountStateDatabase.SaveAsync(user.UpdateAccountStatus(null, null, clearTime), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An entry that already has no status and no reason is skipped, so a rerun does not save it
    /// again.
    /// </summary>
    static bool HasAccountStatus(DirectoryAccountState user, string[] methodTypes)
    {
        return methodTypes.Contains(user.MethodType) && (user.AccountStatus != null || user.AccountStatusReason != null);
    }
}
