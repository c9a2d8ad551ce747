namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// An activity group (application, document, web site) by its kind and key.
/// </summary>
public record AssignmentGroup(AssignmentGroupType GroupType, string GroupKey);
