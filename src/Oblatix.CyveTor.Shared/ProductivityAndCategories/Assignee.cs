namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// The user or team an assignment is for, by id.
/// </summary>
public record Assignee(AssigneeType Type, int Id);
