using System.Drawing;

namespace Oblatix.CyveTor.Shared.Helpers;

public static class ColorExtensions
{
    /// <summary>
    /// The color as hex RGB, such as <c>#4caf50</c>.
    /// </summary>
    public static string ToRgbString(this Color color) => $"#{color.R:x2}{color.G:x2}{color.B:x2}";
}
