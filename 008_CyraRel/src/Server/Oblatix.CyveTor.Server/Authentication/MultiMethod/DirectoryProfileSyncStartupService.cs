/*
 * Clears account statuses for methods without a status check, but only when the effective
 * authentication type reads "MultiMethod", and then hands the scheduler a one-minute span to start
 * profile sync. A clear that fails while the start is not cancelled is logged and ignored, so
 * scheduling still happens. Stopping the service just awaits the scheduler's own stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class DirectoryProfileSyncStartupService : IStartupService
{
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly DirectoryProfileSyncScheduler _scheduler;
    private readonly UncheckedAccountStatusClearService _uncheckedAccountStatusClearService;
    private readonly ILogger<DirectoryProfileSyncStartupService> _logger;

    public DirectoryProfileSyncStartupService(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        DirectoryProfileSyncScheduler scheduler,
        UncheckedAccountStatusClearService uncheckedAccountStatusClearService,
        ILogger<DirectoryProfileSyncStartupService> logger)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _scheduler = scheduler;
        _uncheckedAccountStatusClearService = uncheckedAccountStatusClearService;
        _logger = logger;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (_effectiveAuthenticationTypeReader.Value == "MultiMethod")
        {
            // The exception filter swallows only failures that happen while the token is not
            // cancelled. After cancellation the exception propagates out of StartAsync, so the
            // scheduler is never started.
            try
            {
                await _uncheckedAccountStatusClearService.ClearAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Could not clear the account statuses of methods without a status check.");
            }
        }

        // Runs in every authentication mode and after a logged clear failure, not only after a
        // successful clear.
        _scheduler.Schedule(TimeSpan.FromMinutes(1));
        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return _scheduler.StopAsync();
    }
}
