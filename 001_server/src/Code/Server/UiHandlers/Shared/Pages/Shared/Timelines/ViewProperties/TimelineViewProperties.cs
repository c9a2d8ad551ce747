/*
 * Display order for a timeline; Default carries a null order.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines.ViewProperties;

public record TimelineViewProperties(int? DisplayOrder)
{
    public static TimelineViewProperties Default = new((int?)null);
}
