namespace Oblatix.CyveTor.Shared.Timelines.Locking;

/// <summary>
/// A held update lock of a timeline, with the timeline as read under the lock; disposing it releases the lock.
/// </summary>
public sealed class SingleTimelineLock(Timeline timeline, IDisposable acquiredLock) : IDisposable
{
    public Timeline Timeline { get; } = timeline;

    public void Dispose() => acquiredLock.Dispose();
}
