namespace Oblatix.CyveTor.Shared;

public static class TaskHelper
{
    /// <summary>
    /// Lets the caller go on asynchronously, so that the work after the await does not hold up its own caller.
    /// </summary>
    public static async Task ForceYielding() => await Task.Yield();

    /// <summary>
    /// The delays before each retry of a failing task: the n-th retry waits the n-th delay, and later retries the last.
    /// </summary>
    public class TaskRetryDelays(params TimeSpan[] delays)
    {
        public TimeSpan Get(int retryCount) => delays[Math.Clamp(retryCount - 1, 0, delays.Length - 1)];
    }
}
