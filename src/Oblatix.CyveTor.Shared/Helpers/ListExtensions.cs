/*
 * Removes given items from a list, first occurrence each.
 */
namespace Oblatix.CyveTor.Shared.Helpers;

public static class ListExtensions
{
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        // Copying first lets items be a query over this list.
        foreach (var item in items.ToArray())
        {
            list.Remove(item);
        }
    }
}
