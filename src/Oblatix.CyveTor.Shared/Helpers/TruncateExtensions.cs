/*
 * Cuts a string to at most maxLength characters; shorter strings come back unchanged.
 */
namespace Oblatix.CyveTor.Shared.Helpers;

public static class TruncateExtensions
{
    public static string Truncate(this string value, int maxLength) => value.Length <= maxLength ? value : value[..maxLength];
}
