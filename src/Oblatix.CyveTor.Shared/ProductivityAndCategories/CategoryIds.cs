namespace Oblatix.CyveTor.Shared.ProductivityAndCategories;

/// <summary>
/// The ids of the built-in categories; custom categories have positive ids.
/// </summary>
public static class CategoryIds
{
    /// <summary>
    /// The category of groups whose time is left out of the categories.
    /// </summary>
    public const int Ignore = -1;
}
