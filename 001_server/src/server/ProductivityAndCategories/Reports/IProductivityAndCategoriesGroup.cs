/*
 * Declares a group's numeric id, display name and color string.
 */
namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public interface IProductivityAndCategoriesGroup
{
    int Id { get; }
    string Name { get; }
    string Color { get; }
}
