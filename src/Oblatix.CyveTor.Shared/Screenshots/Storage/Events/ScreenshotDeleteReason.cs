namespace Oblatix.CyveTor.Shared.Screenshots.Storage.Events;

/// <summary>
/// Why screenshots are deleted.
/// </summary>
public enum ScreenshotDeleteReason
{
    Unspecified
}
