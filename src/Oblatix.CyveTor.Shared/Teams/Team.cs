namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// A team of users (or of users on one device each). A team with a <see cref="Source"/> gets its members from an
/// external source such as an Active Directory group. Changes give a new instance; <see cref="TeamId"/> is 0 until
/// the team is first saved.
/// </summary>
public sealed record Team
{
    public int TeamId { get; init; }
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<TeamMember> Members { get; init; } = [];
    public TeamSource? Source { get; init; }
    public RandomSequence? Timestamp { get; init; }

    public static Team CreateNew(string name, TeamSource? source = null) => new() { Name = name, Source = source };

    public Team AddMembers(params TeamMember[] members) => AddMembers((IEnumerable<TeamMember>)members);

    public Team AddMembers(IEnumerable<TeamMember> members) => SetMembers(Members.Concat(members));

    public Team SetMembers(IEnumerable<TeamMember> members) => this with { Members = members.Distinct().ToArray() };

    /// <summary>
    /// Removes the user, with all of their devices.
    /// </summary>
    public Team RemoveMember(int userId) => SetMembers(Members.Where(m => m.UserId != userId));

    public Team UpdateName(string name) => this with { Name = name };

    /// <summary>
    /// Whether the user is a member as a whole (not only with one device), which a primary team needs.
    /// </summary>
    public bool CanBePrimaryTeamForUser(int userId) => Members.Any(m => m.UserId == userId && m.EnvironmentId == null);
}
