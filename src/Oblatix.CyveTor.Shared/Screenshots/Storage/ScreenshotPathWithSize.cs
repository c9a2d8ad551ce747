namespace Oblatix.CyveTor.Shared.Screenshots.Storage;

/// <summary>
/// A stored screenshot file: its path (as the directory builder makes it) and size in bytes.
/// </summary>
public record ScreenshotPathWithSize(string Path, long Size);
