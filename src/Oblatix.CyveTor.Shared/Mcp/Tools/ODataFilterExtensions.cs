using Microsoft.OData.Edm;

namespace Oblatix.CyveTor.Shared.Mcp.Tools;

public static class ODataFilterExtensions
{
    /// <summary>
    /// The items that match the OData <c>$filter</c> expression, whose fields are checked against the entity set's
    /// type; all items where the filter is empty.
    /// </summary>
    public static IEnumerable<T> ApplyODataFilter<T>(this IEnumerable<T> items, string? filter, IEdmModel model,
        IEdmEntitySet entitySet) =>
        items.ApplyODataFilter(filter, entitySet.EntityType);

    /// <summary>
    /// The items that match the OData <c>$filter</c> expression, whose fields are checked against the type; all items
    /// where the filter is empty.
    /// </summary>
    public static IEnumerable<T> ApplyODataFilter<T>(this IEnumerable<T> items, string? filter, IEdmType type)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return items;
        }

        var matches = ODataFilter.Compile(filter, type);
        return items.Where(item => matches(item));
    }
}
