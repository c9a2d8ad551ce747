namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// What is assigned: the category that applies and the one set by hand, if any, and the productivity, if any.
/// </summary>
public record AssignmentValue(int? CategoryId, int? ManualCategoryId, ProductivityType? ProductivityType = null);
