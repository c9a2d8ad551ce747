namespace Oblatix.CyveTor.Shared;

public static class TaskHelper
{
    /// <summary>
    /// Lets the caller go on asynchronously, so that the work after the await does not hold up its own caller.
    /// </summary>
    public static async Task ForceYielding() => await Task.Yield();
}
