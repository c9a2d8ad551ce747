/*
 * Runs token pruning in the background. The constructor binds PruneAsync to an AsyncTaskScheduler,
 * StartAsync schedules it with the one-hour Interval and reports completion at once, and StopAsync
 * awaits the scheduler's stop. Each run prunes only while the effective authentication type is
 * "MultiMethod". Other errors are logged instead of thrown.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodTokenPruneStartupService : IStartupService
{
    /// <summary>
    /// Passed to Schedule on start and returned by every run that is not cancelled.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private readonly IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader;
    private readonly MultiMethodTokenPruner pruner;
    private readonly ILogger<MultiMethodTokenPruneStartupService> logger;
    private readonly AsyncTaskScheduler scheduler;

    public MultiMethodTokenPruneStartupService(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        MultiMethodTokenPruner pruner,
        ILogger<MultiMethodTokenPruneStartupService> logger)
    {
        this.effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        this.pruner = pruner;
        this.logger = logger;
        scheduler = new AsyncTaskScheduler(PruneAsync);
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        scheduler.Schedule(Interval);
        // Startup is not held up waiting for the first prune.
        return Task.FromResult(StartupServiceStartResult.CompleteRunAnyTime);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return scheduler.StopAsync();
    }

    private async Task<TimeSpan?> PruneAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (effectiveAuthenticationTypeReader.Value == "MultiMethod")
            {
                await pruner.PruneAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException e) when (e.CancellationToken == cancellationToken)
        {
            return null;
        }
        catch (Exception e)
        {
            // The failure is swallowed, so the run still returns Interval.
            logger.LogError(e, "Error pruning OpenIddict tokens and authorizations");
        }

        return Interval;
    }
}
