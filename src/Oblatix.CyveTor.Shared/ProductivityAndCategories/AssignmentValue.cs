namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// The category assigned: the one that applies and the one set by hand, if any.
/// </summary>
public record AssignmentValue(int? CategoryId, int? ManualCategoryId);
