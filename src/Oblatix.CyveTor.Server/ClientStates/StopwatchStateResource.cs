namespace Oblatix.CyveTor.Server.ClientStates;

/// <summary>
/// The stopwatch state a tracker reports: whether it runs, since when, and the tags and notes it runs with.
/// </summary>
public record StopwatchStateResource(bool IsRunning, DateTimeOffset? StartTime, string[]? Tags, string? Notes);
