using Oblatix.CyveTor.Shared.Screenshots.ListUpdateState;

namespace Oblatix.CyveTor.Server.Screenshots;

/// <summary>
/// Screenshots listed for a device: the listing's new timestamp and the screenshots new since the client's; no updates
/// where the device has no screenshots.
/// </summary>
public record ScreenshotsUiResult(string EnvironmentId, (string Timestamp, ScreenshotListUpdateDiff[] Diffs)? Updates);
