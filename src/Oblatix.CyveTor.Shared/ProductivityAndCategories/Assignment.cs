namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// A category assigned to an activity group, for everybody or for one user or team.
/// </summary>
public record Assignment(AssignmentKey Key, AssignmentValue Value);
