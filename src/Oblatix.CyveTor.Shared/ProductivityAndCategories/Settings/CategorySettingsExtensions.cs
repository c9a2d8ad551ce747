/*
 * Reads and writes the custom categories setting, and builds the full category list with the
 * built-in Ignore category first.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// The categories: the built-in Ignore category and the custom ones (setting <c>productivity.customCategories</c>).
/// </summary>
public static class CategorySettingsExtensions
{
    private const string CustomCategoriesKey = "productivity.customCategories";

    /// <summary>
    /// The stored color is passed on unchanged; FormatCustomCategory writes a missing color as an
    /// empty string, not null.
    /// </summary>
    public static Category[] GetCustomCategories(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetArray<CustomCategorySettings>(CustomCategoriesKey).Select(c => new Category(c.Id, c.Name, c.Color)).ToArray();

    public static void SetCustomCategories(this IGlobalAppSettingsWriter writer, IEnumerable<CustomCategorySettings> categories) =>
        writer.Update(CustomCategoriesKey, categories.ToArray());

    /// <summary>
    /// Ignore takes its name from the translation, or "Ignore" where the key is absent, and it has
    /// no color.
    /// </summary>
    public static Category[] GetCategories(this IGlobalAppSettingsSnapshot snapshot, Translation translation) =>
        [new Category(CategoryIds.Ignore, translation.Mapper.GetValueOrDefault("productivity.category.ignore") ?? "Ignore", null), .. snapshot.GetCustomCategories()];
}
