namespace Oblatix.CyveTor.Shared.Helpers;

public static class SequenceExtensions
{
    /// <summary>
    /// Whether both are null, or hold equal items in the same order.
    /// </summary>
    public static bool NullableSequenceEqual<T>(this IEnumerable<T>? items, IEnumerable<T>? others) =>
        items == null ? others == null : others != null && items.SequenceEqual(others);
}
