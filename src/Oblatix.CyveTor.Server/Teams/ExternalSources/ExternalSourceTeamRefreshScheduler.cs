using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

/// <summary>
/// Runs the refresh of all external teams at the scheduled time, and again an hour after each run. Runs never overlap.
/// </summary>
public sealed class ExternalSourceTeamRefreshScheduler : IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

    private readonly ExternalSourceTeamRefreshService _refreshService;
    private readonly ILogger<ExternalSourceTeamRefreshScheduler> _logger;
    private readonly ITimer _timer;
    private readonly CancellationTokenSource _stopping = new();
    private readonly Lock _lock = new();
    private bool _isScheduled;
    private Task _run = Task.CompletedTask;

    public ExternalSourceTeamRefreshScheduler(ExternalSourceTeamRefreshService refreshService, TimeProvider timeProvider,
        ILogger<ExternalSourceTeamRefreshScheduler> logger)
    {
        _refreshService = refreshService;
        _logger = logger;
        _timer = timeProvider.CreateTimer(_ => Start(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Schedules a refresh after the delay (at once where it is not positive). A refresh that is already scheduled
    /// keeps its time, unless <paramref name="reschedule"/> moves it to the new one.
    /// </summary>
    public void Schedule(TimeSpan delay, bool reschedule)
    {
        lock (_lock)
        {
            if (_stopping.IsCancellationRequested || (_isScheduled && !reschedule))
            {
                return;
            }

            _isScheduled = true;
            _timer.Change(delay > TimeSpan.Zero ? delay : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Cancels what is scheduled and the running refresh, and waits for it to end.
    /// </summary>
    public async Task StopAsync()
    {
        Task run;
        lock (_lock)
        {
            _stopping.Cancel();
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            run = _run;
        }

        await run.ConfigureAwait(false);
    }

    public void Dispose()
    {
        _timer.Dispose();
        _stopping.Dispose();
    }

    private void Start()
    {
        lock (_lock)
        {
            if (_stopping.IsCancellationRequested)
            {
                return;
            }

            _isScheduled = false;
            _run = _run.ContinueWith(_ => RefreshAsync(), TaskScheduler.Default).Unwrap();
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            await _refreshService.RefreshAllAsync(_stopping.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Refreshing the external teams failed.");
        }

        Schedule(RefreshInterval, reschedule: false);
    }
}
