namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// A category that activity groups can be assigned to, with its color (hex, such as #4CAF50) where it has one.
/// </summary>
public record Category(int Id, string Name, string? Color);
