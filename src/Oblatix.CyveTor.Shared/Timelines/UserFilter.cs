namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Whose data a query reads: the current user's, all users' that the current user may see, or the selected users'.
/// </summary>
public sealed record UserFilter
{
    public static readonly UserFilter CurrentUser = new();

    public static readonly UserFilter AllUsers = new() { IncludesAllUsers = true };

    public bool IncludesAllUsers { get; private init; }

    /// <summary>
    /// The selected users' ids; null for the current user or all users.
    /// </summary>
    public IReadOnlyList<int>? UserIds { get; private init; }

    public static UserFilter Selected(IEnumerable<int> userIds) => new() { UserIds = userIds.Distinct().ToArray() };
}
