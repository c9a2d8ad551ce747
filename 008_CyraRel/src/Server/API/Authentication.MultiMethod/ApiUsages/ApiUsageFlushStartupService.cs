/*
 * Writes the in-memory API usage held by ApiUsageRecorder to storage on a timer, but only while
 * authentication runs in multi-method mode. The scheduler, started with a ten-minute interval,
 * calls FlushOnScheduleAsync, which flushes and hands Interval back, or returns null when
 * cancelled. Stopping halts the scheduler and then flushes once more so usage recorded since the
 * last tick is written.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod.ApiUsages;

public class ApiUsageFlushStartupService : IStartupService {

    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly ApiUsageRecorder _apiUsageRecorder;
    private readonly ILogger<ApiUsageFlushStartupService> _logger;
    private readonly AsyncTaskScheduler _scheduler;

    public ApiUsageFlushStartupService (
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,
        ApiUsageRecorder apiUsageRecorder,
        ILogger<ApiUsageFlushStartupService> logger) {
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _apiUsageRecorder = apiUsageRecorder;
        _logger = logger;
        _scheduler = new AsyncTaskScheduler(FlushOnScheduleAsync);
    }

    public Task<StartupServiceStartResult> StartAsync (CancellationToken cancellationToken) {
        _scheduler.Schedule(Interval);
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync (CancellationToken cancellationToken) {
        // Stopping the scheduler first keeps further scheduled flushes from starting after the
        // final one.
        await _scheduler.StopAsync().ConfigureAwait(false);
        try {
            await FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) {
            // Logged and swallowed so shutdown goes on even when the final write fails.
            _logger.LogError(ex, "Error writing the API usage at shutdown");
        }
    }

    private async Task<TimeSpan?> FlushOnScheduleAsync (CancellationToken cancellationToken) {
        try {
            await FlushAsync(cancellationToken).ConfigureAwait(false);
            return Interval;
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken) {
            return null;
        }
        catch (Exception ex) {
            _logger.LogError(ex, "Error writing the API usage");
            return Interval;
        }
    }

    private async Task FlushAsync (CancellationToken cancellationToken) {
        // In any other mode nothing is written and recorded usage stays pending in memory.
        if (_effectiveAuthenticationTypeReader.Value == AuthenticationTypes.MultiMethod) {
            await _apiUsageRecorder.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

}
