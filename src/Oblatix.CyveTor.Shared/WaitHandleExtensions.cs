namespace Oblatix.CyveTor.Shared;

public static class WaitHandleExtensions
{
    /// <summary>
    /// Sets the event unless it has already been disposed.
    /// </summary>
    public static void SafeSet(this EventWaitHandle waitHandle)
    {
        try
        {
            waitHandle.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Waits without blocking a thread until the handle is signalled or the timeout passes; true where it was signalled.
    /// </summary>
    public static async Task<bool> WaitOneAsync(this WaitHandle waitHandle, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var signalled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var registration = ThreadPool.RegisterWaitForSingleObject(waitHandle, (_, timedOut) => signalled.TrySetResult(!timedOut),
            null, timeout, true);
        try
        {
            await using (cancellationToken.Register(() => signalled.TrySetCanceled(cancellationToken)))
            {
                return await signalled.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            registration.Unregister(null);
        }
    }
}
