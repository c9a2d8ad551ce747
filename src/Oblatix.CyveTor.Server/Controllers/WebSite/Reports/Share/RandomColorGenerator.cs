using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Share;

/// <summary>
/// Gives a text a color of its own: the hue comes from a hash of the text, so the same text always gets the same color,
/// at a saturation and lightness that read well on charts.
/// </summary>
public static class RandomColorGenerator
{
    public static Color GetRandomColor(string text)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(text));
        return FromHsl(BitConverter.ToUInt16(hash, 0) % 360, 0.65, 0.55);
    }

    private static Color FromHsl(double hue, double saturation, double lightness)
    {
        var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var x = chroma * (1 - Math.Abs(hue / 60 % 2 - 1));
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (chroma, x, 0.0),
            1 => (x, chroma, 0.0),
            2 => (0.0, chroma, x),
            3 => (0.0, x, chroma),
            4 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x)
        };
        var m = lightness - chroma / 2;
        return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
    }
}
