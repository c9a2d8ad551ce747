namespace Oblatix.CyveTor.Shared.Screenshots.ListUpdateState;

/// <summary>
/// A screenshot new to a client's listing, with the addresses of its image and thumbnail.
/// </summary>
public record ScreenshotListUpdateDiff(ScreenshotKey? Key, string? ScreenshotFileUrl, string? ThumbnailUrl);
