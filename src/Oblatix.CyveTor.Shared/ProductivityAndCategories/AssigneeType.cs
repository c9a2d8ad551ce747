namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// Whom an assignment is for: a user or a team.
/// </summary>
public enum AssigneeType
{
    User = 0,
    Team = 1
}
