namespace Oblatix.CyveTor.Server.Mcp.Tools;

/// <summary>
/// Collects the items that rows of another table refer to, one row per distinct item, refs numbered from 1 in order of
/// first use.
/// </summary>
public class McpRefTableBuilder<T> where T : notnull
{
    private readonly Dictionary<T, int> _refs = [];
    private readonly List<(int Ref, T Item)> _rows = [];

    public IReadOnlyList<(int Ref, T Item)> Rows => _rows;

    public int GetRef(T item)
    {
        if (!_refs.TryGetValue(item, out var itemRef))
        {
            itemRef = _rows.Count + 1;
            _refs.Add(item, itemRef);
            _rows.Add((itemRef, item));
        }

        return itemRef;
    }
}
