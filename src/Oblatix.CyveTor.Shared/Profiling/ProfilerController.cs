using System.Globalization;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>
    /// Writes the profiled task totals to the application log, with the time the application ran.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        var lines = Profiler.Totals.OrderByDescending(t => t.Value.Duration)
            .Select(t => string.Create(CultureInfo.InvariantCulture,
                $"{t.Key}: {t.Value.Count} times, {t.Value.Duration.TotalMilliseconds:0} ms"));
        ApplicationLog.WriteInfo($"Profile after {getAppTime():c}:{Environment.NewLine}" + string.Join(Environment.NewLine, lines));
    }
}
