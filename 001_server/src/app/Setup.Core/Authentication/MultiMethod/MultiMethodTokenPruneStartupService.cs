/*
 * Runs the token pruner in the background on an hourly interval, but only while the effective
 * authentication type reads "MultiMethod". StartAsync hands the interval to an AsyncTaskScheduler
 * built around PruneAsync and reports Started at once, without waiting for a run. StopAsync defers
 * to the scheduler's own stop. PruneAsync returns the delay it wants before its next run: Interval
 * after a run or a logged failure, or null when its own token cancelled it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodTokenPruneStartupService : IStartupService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly MultiMethodTokenPruner _pruner;
    private readonly ILogger<MultiMethodTokenPruneStartupService> _logger;
    private readonly AsyncTaskScheduler _scheduler;

    public MultiMethodTokenPruneStartupService(
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        MultiMethodTokenPruner pruner,
        ILogger<MultiMethodTokenPruneStartupService> logger)
    {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _pruner = pruner;
        _logger = logger;
        _scheduler = new AsyncTaskScheduler(PruneAsync);
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _scheduler.Schedule(Interval);
        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return _scheduler.StopAsync();
    }

    private async Task<TimeSpan?> PruneAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The type is checked on each run rather than once at start. When any other type is in
            // effect, the run does nothing and still returns Interval.
            if (_effectiveAuthenticationTypeReader.Value == "MultiMethod")
                await _pruner.PruneAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
        {
            // Only a cancellation raised through this run's own token ends with null. A
            // cancellation from any other token falls to the general handler below and is logged
            // like an error.
            return null;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a failed run returns Interval just as a
            // successful one does.
            _logger.LogError(ex, "Error pruning OpenIddict tokens and authorizations");
        }

        return Interval;
    }
}
