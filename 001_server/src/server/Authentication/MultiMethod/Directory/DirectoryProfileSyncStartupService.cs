/*
 * At startup, when the effective authentication type is MultiMethod, clears the account statuses
 * of methods that have no status check, then schedules the directory profile sync with a
 * one-minute time span in every mode and reports completion. Stopping hands off to the scheduler's
 * StopAsync.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class DirectoryProfileSyncStartupService(
    IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
    DirectoryProfileSyncScheduler scheduler,
    UncheckedAccountStatusClearService uncheckedAccountStatusClearService,
    ILogger<DirectoryProfileSyncStartupService> logger)
    : IStartupService
{
    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (effectiveAuthenticationTypeReader.Value == "MultiMethod")
        {
            // A failed clear is logged and startup goes on; an exception propagates only if
            // cancellation was requested.
            try
            {
                await uncheckedAccountStatusClearService.ClearAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogError(exception, "Could not clear the account statuses of methods without a status check.");
            }
        }

        scheduler.Schedule(TimeSpan.FromMinutes(1));

        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return scheduler.StopAsync();
    }
}
