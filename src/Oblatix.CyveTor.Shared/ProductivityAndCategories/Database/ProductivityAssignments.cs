using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

/// <summary>
/// All stored assignments of categories and productivity to activity groups.
/// </summary>
public record ProductivityAssignments(IReadOnlyList<Assignment> All)
{
    public bool IsProductivityDefined => All.Any(a => a.Value.ProductivityType != null);

    public bool IsCategoriesDefined => All.Any(a => a.Value.CategoryId != null);

    /// <summary>
    /// What applies to the group (its key compared ignoring case) for the user: the user's own assignment, else one of
    /// a team the user is in, else the one for everybody; null where there is none.
    /// </summary>
    public AssignmentValue? Find(AssignmentGroup group, int userId, IEnumerable<Team> teams)
    {
        var assignments = All.Where(a => a.Key.Group.GroupType == group.GroupType
                                         && string.Equals(a.Key.Group.GroupKey, group.GroupKey, StringComparison.OrdinalIgnoreCase)).ToArray();
        var teamIds = teams.Where(t => t.Members.Any(m => m.UserId == userId)).Select(t => t.TeamId).ToHashSet();
        return (assignments.FirstOrDefault(a => a.Key.Assignee is { Type: AssigneeType.User } assignee && assignee.Id == userId)
                ?? assignments.FirstOrDefault(a => a.Key.Assignee is { Type: AssigneeType.Team } assignee && teamIds.Contains(assignee.Id))
                ?? assignments.FirstOrDefault(a => a.Key.Assignee == null))?.Value;
    }
}
