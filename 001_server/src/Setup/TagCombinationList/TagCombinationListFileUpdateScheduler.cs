/*
 * Runs the tag combination list file update on an AsyncTaskScheduler and resolves a
 * TagCombinationListFileUpdater for each run through the scoped task runner. The callback's return
 * value goes back to the scheduler. It returns one hour after a successful run, a retry delay
 * after a failure, and null when paused or cancelled. Pause and Schedule share the _isPaused flag,
 * and any Schedule call clears it.
 */
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.TagCombinationLists;

public class TagCombinationListFileUpdateScheduler
{
    private readonly IScopedTaskRunner _scopedTaskRunner;
    private readonly ILogger<TagCombinationListFileUpdateScheduler> _logger;
    /// <summary>
    /// Failure delays in ascending order, from 10 seconds up to 1 hour; Get receives the
    /// consecutive failure count, starting at 1.
    /// </summary>
    private readonly TaskHelper.TaskRetryDelays _retryDelays = new(TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10), TimeSpan.FromHours(1));
    private readonly AsyncTaskScheduler _taskScheduler;
    /// <summary>
    /// Counts consecutive failures and is reset to zero after each successful update.
    /// </summary>
    private int _retryCount;
    private bool _isPaused;

    public TagCombinationListFileUpdateScheduler(IScopedTaskRunner scopedTaskRunner, ILogger<TagCombinationListFileUpdateScheduler> logger)
    {
        _scopedTaskRunner = scopedTaskRunner;
        _logger = logger;
        _taskScheduler = new AsyncTaskScheduler(UpdateTagCombinationListFileAsync);
    }

    public void Pause()
    {
        _isPaused = true;
    }

    public Task StopAsync()
    {
        return _taskScheduler.StopAsync();
    }

    public void Schedule(TimeSpan time)
    {
        _isPaused = false;
        _taskScheduler.Schedule(time);
    }

    private async Task<TimeSpan?> UpdateTagCombinationListFileAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The flag is read only when a run starts, so Pause does not interrupt an update
            // already in progress.
            if (_isPaused) return null;
            await _scopedTaskRunner.ExecuteAsync<TagCombinationListFileUpdater>(updater => updater.UpdateAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
            
            _retryCount = 0;
            return TimeSpan.FromHours(1);
        }
        catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
        {
            // Only cancellation of this run's own token ends quietly; an
            // OperationCanceledException from any other token falls to the general catch, is
            // logged and is retried.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating tag combination list file.");
            return _retryDelays.Get(++_retryCount);
        }
    }
}
