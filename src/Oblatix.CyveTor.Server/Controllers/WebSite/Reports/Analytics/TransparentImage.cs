namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// A fully transparent PNG image (one pixel), shown where a group has neither icon nor color.
/// </summary>
public class TransparentImage
{
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

    public byte[] Get() => Png;
}
