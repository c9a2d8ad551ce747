/*
 * Declares an activity as its group together with its start and end times, as DateTimeSeconds
 * values.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

public interface IProductivityAndCategoriesActivity
{
    IProductivityAndCategoriesGroup Group { get; }
    DateTimeSeconds StartTime { get; }
    DateTimeSeconds EndTime { get; }
}
