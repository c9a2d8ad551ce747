/*
 * Finds the directory method types whose provider does not check account statuses and logs each
 * one. It then loads every stored directory account state. Each state of those types that still
 * has a status or reason is saved with both set to null and the current UTC time. With no such
 * method type, the database is not read.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// Clears recorded account statuses, and the reason of their changes, of the methods that do
/// not check account statuses, stamping the time of clearing.
public class UncheckedAccountStatusClearService
{
    private readonly AuthMethodRegistry _authMethodRegistry;
    private readonly DirectoryAccountStateDatabase _directoryAccountStateDatabase;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<UncheckedAccountStatusClearService> _logger;

    public UncheckedAccountStatusClearService(AuthMethodRegistry authMethodRegistry,
                                              DirectoryAccountStateDatabase directoryAccountStateDatabase,
                                              TimeProvider timeProvider,
                                              ILogger<UncheckedAccountStatusClearService> logger)
    {
        _authMethodRegistry = authMethodRegistry;
        _directoryAccountStateDatabase = directoryAccountStateDatabase;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        // The provider is looked up for each directory method type, and its ChecksAccountStatus
        // decides whether the type is included.
        var methodTypes = _authMethodRegistry.GetDirectoryMethodTypes()
                                             .Where(methodType => !_authMethodRegistry.GetDirectoryProvider(methodType).ChecksAccountStatus)
                                             .ToArray();
        if (methodTypes.Length == 0)
            return;
        foreach (var methodType in methodTypes)
        {
            _logger.LogInformation("The account status check of the {MethodType} sign-in method is off.", methodType);
        }
        var states = await _directoryAccountStateDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // One timestamp is taken and shared by all states cleared in this run.
        var clearTime = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
        // States already clear are skipped, so a repeat run saves nothing. A state with a null
        // status but a reason set is still cleared.
        foreach (var state in states.Where(state => HasAccountStatus(state, methodTypes)))
        {
            // States are saved one at a time, so a failure partway leaves the earlier saves in
            // place.
            await _directoryAccountStateDatabase.SaveAsync(state.UpdateAccountStatus(null, null, clearTime), cancellationToken).ConfigureAwait(false);
        }
    }

    private static bool HasAccountStatus(DirectoryAccountState state, string[] methodTypes)
    {
        return methodTypes.Contains(state.MethodType) && (state.AccountStatus != null || state.AccountStatusReason != null);
    }
}
