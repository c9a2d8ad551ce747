/*
 * Tells whether a value equals any listed value; with no values it gives false.
 */
namespace Oblatix.CyveTor.Shared.Extensions;

public static class ObjectExtensions
{
    public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);
}
