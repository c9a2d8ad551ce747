namespace Oblatix.CyveTor.Shared.ImageServiceProvider;

/// <summary>
/// Draws the simple images the web client shows, such as an activity's color swatch.
/// </summary>
public interface IImageServiceProvider
{
    /// <summary>
    /// A PNG image of the size filled with the color, given as hexadecimal RRGGBB.
    /// </summary>
    byte[] CreateRectangle(int width, int height, string color);
}
