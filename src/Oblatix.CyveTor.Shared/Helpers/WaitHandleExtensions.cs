namespace Oblatix.CyveTor.Shared.Helpers;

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
}
