namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// A folder of the screenshot store.
/// </summary>
public record ScreenshotDirectory(string Path);
