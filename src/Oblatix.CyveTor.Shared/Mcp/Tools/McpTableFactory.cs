namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// Builds <see cref="McpTableModel"/>s from items, with one column per requested field.
/// </summary>
public static class McpTableFactory
{
    public static McpTableModel Create<T>(IEnumerable<T> items, string[] fields,
        IReadOnlyDictionary<string, Func<T, object?>> fieldSelectors)
    {
        var selectors = fields.Select(field => fieldSelectors.TryGetValue(field, out var selector)
            ? selector
            : throw new ArgumentException($"Unknown field: {field}.", nameof(fields))).ToArray();

        return new McpTableModel(fields, items.Select(item => selectors.Select(select => select(item)).ToArray()).ToArray());
    }

    /// <summary>
    /// The table, or null where there are no items.
    /// </summary>
    public static McpTableModel? CreateIfNotEmpty<T>(IEnumerable<T> items, string[] fields,
        IReadOnlyDictionary<string, Func<T, object?>> fieldSelectors)
    {
        var table = Create(items, fields, fieldSelectors);
        return table.Rows.Length == 0 ? null : table;
    }
}
