namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A screenshot in a listing: when it was taken, its size, whether the application changed, and where its image and
/// thumbnail are.
/// </summary>
public class V3ScreenshotResource
{
    public DateTimeOffset Time { get; set; }
    public V3ScreenshotSizeResource? Size { get; set; }
    public bool ApplicationChanged { get; set; }
    public string? Url { get; set; }
    public string? ThumbnailUrl { get; set; }

    public static V3ScreenshotResource Create(DateTimeOffset time, V3ScreenshotSizeResource? size, bool applicationChanged, string? url, string? thumbnailUrl) =>
        new() { Time = time, Size = size, ApplicationChanged = applicationChanged, Url = url, ThumbnailUrl = thumbnailUrl };
}
