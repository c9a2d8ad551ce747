namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A category that an administrator added, as kept in the settings.
/// </summary>
public record CustomCategorySettings(int Id, string Name, string Color);
