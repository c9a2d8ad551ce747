namespace Oblatix.CyveTor.Server.Controllers.Api.V3;

/// <summary>
/// A screenshot's size in pixels.
/// </summary>
public class V3ScreenshotSizeResource
{
    public int Width { get; set; }
    public int Height { get; set; }

    public static V3ScreenshotSizeResource Create(int width, int height) => new() { Width = width, Height = height };
}
