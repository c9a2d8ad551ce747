namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// Collects the users other table rows refer to, one row per user, refs numbered from 1 in order of first use.
/// </summary>
public class UserTableBuilder
{
    private readonly Dictionary<string, UserTableRow> _rowsById = new(StringComparer.Ordinal);
    private readonly List<UserTableRow> _rows = [];

    public IReadOnlyList<UserTableRow> Rows => _rows;

    public int GetRef(UserModel user)
    {
        if (!_rowsById.TryGetValue(user.Id, out var row))
        {
            row = new UserTableRow(_rows.Count + 1, user);
            _rowsById.Add(user.Id, row);
            _rows.Add(row);
        }

        return row.Ref;
    }
}
