namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// The screenshots a device has in the store, for the diagnostics of the user's timelines: how many, their size in
/// bytes and the time of the latest.
/// </summary>
public record ScreenshotsDiagnosticsViewModel(string EnvironmentId, int FileCount, long TotalSize, DateTimeOffset? LastScreenshotTime);
