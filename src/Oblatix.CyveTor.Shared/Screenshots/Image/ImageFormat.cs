namespace Oblatix.CyveTor.Shared.Screenshots.Image;

/// <summary>
/// The image formats trackers can save screenshots in.
/// </summary>
public enum ImageFormat
{
    Png,
    Jpg,
    Webp
}
