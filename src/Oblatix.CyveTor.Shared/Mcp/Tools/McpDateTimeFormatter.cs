using System.Globalization;

namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// Writes and reads the local times of MCP tools, <c>YYYY-MM-DDTHH:MM:SS</c>, which sort and compare as text.
/// </summary>
public static class McpDateTimeFormatter
{
    public const string Pattern = "yyyy-MM-dd'T'HH:mm:ss";

    public static string Format(DateTime time) => time.ToString(Pattern, CultureInfo.InvariantCulture);

    public static DateTime Parse(string time) =>
        DateTime.TryParseExact(time, Pattern, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? result
            : DateTime.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                ? result
                : throw new FormatException($"Invalid time '{time}'. Expected format: YYYY-MM-DDTHH:MM:SS.");
}
