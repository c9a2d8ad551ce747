namespace Oblatix.CyveTor.Shared.Helpers;

public static class EqualityExtensions
{
    /// <summary>
    /// Whether the value equals one of the values.
    /// </summary>
    public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);
}
