using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// Locks timelines for update, one holder per timeline key at a time, so that changes to a timeline are written one
/// after the other. A lock that is not had within the timeout gives a <see cref="TimeoutException"/>.
/// </summary>
public class TimelineLockService(ITimelineService timelineService)
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    public bool IsTimelineLocked(string timelineKey) => _locks.TryGetValue(timelineKey, out var semaphore) && semaphore.CurrentCount == 0;

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
        {
            throw new TimeoutException($"Timeline '{timelineKey}' stayed locked for {timeout}.");
        }

        return new Releaser(semaphore);
    }

    /// <summary>
    /// Locks the timeline and reads it; throws <see cref="TimelineNotFoundException"/> where it does not exist.
    /// </summary>
    public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var acquired = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
        try
        {
            var timeline = await timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                ?? throw new TimelineNotFoundException(timelineKey);
            return new SingleTimelineLock(timeline, acquired);
        }
        catch
        {
            acquired.Dispose();
            throw;
        }
    }

    private sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                semaphore.Release();
            }
        }
    }
}
