using System.Drawing;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Share;

/// <summary>
/// Writes colors as the web does.
/// </summary>
public static class ColorHelper
{
    /// <summary>
    /// The color as six hexadecimal digits, red, green and blue (without the leading #).
    /// </summary>
    public static string ToRgbString(Color color) => $"{color.R:X2}{color.G:X2}{color.B:X2}";
}
