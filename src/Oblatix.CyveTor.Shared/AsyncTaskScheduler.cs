namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Runs an asynchronous task at a scheduled time, one run at a time. Each run returns the delay until the next run,
/// or null for none; a <see cref="Schedule"/> during a run wins over what the run returns.
/// </summary>
public sealed class AsyncTaskScheduler
{
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMilliseconds(uint.MaxValue - 1);

    private readonly Func<CancellationToken, Task<TimeSpan?>> _task;
    private readonly CancellationTokenSource _stopping = new();
    private readonly SemaphoreSlim _runLock = new(1, 1);
    private readonly Lock _lock = new();
    private readonly Timer _timer;
    private int _scheduleVersion;
    private int _runQueued;
    private TaskCompletionSource? _nextRun;

    public AsyncTaskScheduler(Func<CancellationToken, Task<TimeSpan?>> task)
    {
        _task = task;
        _timer = new Timer(_ => QueueRun());
    }

    /// <summary>
    /// Runs the task after the delay (at once for a negative one), instead of at the time scheduled so far.
    /// </summary>
    public void Schedule(TimeSpan delay)
    {
        lock (_lock)
        {
            if (_stopping.IsCancellationRequested)
            {
                return;
            }

            _scheduleVersion++;
            _timer.Change(Clamp(delay), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs the task at once (after the run in progress, if any) and waits until that run has finished.
    /// </summary>
    public Task ScheduleNowAndWaitToComplete(CancellationToken cancellationToken)
    {
        Task run;
        lock (_lock)
        {
            if (_stopping.IsCancellationRequested)
            {
                return Task.FromCanceled(_stopping.Token);
            }

            _nextRun ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            run = _nextRun.Task;
            _scheduleVersion++;
            _timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        return run.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Cancels the run in progress and waits for it to end; the task does not run again.
    /// </summary>
    public async Task StopAsync()
    {
        lock (_lock)
        {
            if (!_stopping.IsCancellationRequested)
            {
                _stopping.Cancel();
                _timer.Dispose();
            }
        }

        await _runLock.WaitAsync().ConfigureAwait(false);
        _runLock.Release();
        lock (_lock)
        {
            _nextRun?.TrySetCanceled(_stopping.Token);
        }
    }

    private void QueueRun()
    {
        if (Interlocked.Exchange(ref _runQueued, 1) == 0)
        {
            _ = RunAsync();
        }
    }

    private async Task RunAsync()
    {
        await _runLock.WaitAsync().ConfigureAwait(false);
        try
        {
            TaskCompletionSource? waiters;
            int version;
            lock (_lock)
            {
                Volatile.Write(ref _runQueued, 0);
                if (_stopping.IsCancellationRequested)
                {
                    return;
                }

                (waiters, _nextRun, version) = (_nextRun, null, _scheduleVersion);
            }

            TimeSpan? next = null;
            try
            {
                next = await _task(_stopping.Token).ConfigureAwait(false);
                waiters?.TrySetResult();
            }
            catch (Exception exception)
            {
                waiters?.TrySetException(exception);
            }

            lock (_lock)
            {
                if (next is { } delay && version == _scheduleVersion && !_stopping.IsCancellationRequested)
                {
                    _timer.Change(Clamp(delay), Timeout.InfiniteTimeSpan);
                }
            }
        }
        finally
        {
            _runLock.Release();
        }
    }

    private static TimeSpan Clamp(TimeSpan delay) =>
        delay < TimeSpan.Zero ? TimeSpan.Zero : delay > MaxDelay ? MaxDelay : delay;
}
