using System.Collections.Concurrent;
using System.Diagnostics;

namespace Oblatix.CyveTor.Shared.Profiling;

/// <summary>
/// Measures how often and how long named tasks run; <see cref="ProfilerController"/> writes the totals to the log.
/// </summary>
public static class Profiler
{
    internal static ConcurrentDictionary<string, TaskTotals> Totals { get; } = new();

    /// <summary>
    /// Starts timing a task; disposing the result ends it.
    /// </summary>
    public static IDisposable NewTask(string name) => new TaskTiming(name);

    /// <summary>
    /// Starts timing a step; disposing the result ends it.
    /// </summary>
    public static IDisposable Task(string name) => new TaskTiming(name);

    internal record TaskTotals(long Count, TimeSpan Duration);

    private sealed class TaskTiming(string name) : IDisposable
    {
        private readonly long _started = Stopwatch.GetTimestamp();

        public void Dispose()
        {
            var duration = Stopwatch.GetElapsedTime(_started);
            Totals.AddOrUpdate(name, _ => new TaskTotals(1, duration),
                (_, totals) => new TaskTotals(totals.Count + 1, totals.Duration + duration));
        }
    }
}
