namespace Oblatix.CyveTor.Shared.Helpers;

public static class StringSplitExtensions
{
    /// <summary>
    /// The parts before and after the last separator; the whole value and null where there is none.
    /// </summary>
    public static (string, string?) SplitLast(this string value, string separator)
    {
        var index = value.LastIndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? (value, null) : (value[..index], value[(index + separator.Length)..]);
    }

    public static string[] SplitIntoLines(this string value, StringSplitOptions options = StringSplitOptions.None) =>
        value.Split(["\r\n", "\n", "\r"], options);
}
