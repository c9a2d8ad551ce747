namespace Oblatix.CyveTor.Shared.Helpers;

public static class BatchExtensions
{
    /// <summary>
    /// The items in batches of at most the given size.
    /// </summary>
    public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int size) => items.Chunk(size);
}
