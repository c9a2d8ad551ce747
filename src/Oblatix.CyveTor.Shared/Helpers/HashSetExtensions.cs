/*
 * Collects the selected key of each item into a set, so duplicate keys collapse.
 */
namespace Oblatix.CyveTor.Shared.Helpers;

public static class HashSetExtensions
{
    public static HashSet<TKey> ToHashSet<T, TKey>(this IEnumerable<T> items, Func<T, TKey> selector) => items.Select(selector).ToHashSet();
}
