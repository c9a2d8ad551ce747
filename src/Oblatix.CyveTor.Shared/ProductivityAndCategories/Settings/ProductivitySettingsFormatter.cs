namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Writes categories in the form the settings keep them.
/// </summary>
public static class ProductivitySettingsFormatter
{
    public static CustomCategorySettings FormatCustomCategory(Category category) => new(category.Id, category.Name, category.Color ?? string.Empty);
}
