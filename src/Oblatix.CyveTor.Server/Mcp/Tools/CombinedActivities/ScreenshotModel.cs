using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities;

/// <summary>
/// A screenshot as the combined activities tool shows and filters it: its sequence, local time, size, file size,
/// media type and the environment (device) it was taken on.
/// </summary>
public record ScreenshotModel(long Sequence, string Time, int? Width, int? Height, long FileSize, string MimeType, string EnvironmentId)
{
    public static ScreenshotModel Create(ScreenshotCaptureFile file, long fileSize, string environmentId)
    {
        var extension = file.Extension.TrimStart('.').ToLowerInvariant();
        return new ScreenshotModel(file.Sequence, McpDateTimeFormatter.Format(file.Time.LocalDateTime), file.Width, file.Height, fileSize,
            "image/" + (extension == "jpg" ? "jpeg" : extension), environmentId);
    }
}
