namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// What an assignment is for: a group, for everybody (<see cref="Assignee"/> null) or for one user or team.
/// </summary>
public record AssignmentKey(AssignmentGroup Group, Assignee? Assignee)
{
    public string Format() => $"{Group.GroupType}:{Assignee?.Type}:{Assignee?.Id}:{Group.GroupKey}";
}
