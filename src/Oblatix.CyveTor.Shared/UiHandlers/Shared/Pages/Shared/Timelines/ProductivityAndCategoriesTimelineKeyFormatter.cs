using System.Globalization;

namespace Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

/// <summary>
/// The keys of the pseudo timelines the server shows for a user's productivity and categories: the type and owner.
/// </summary>
public static class ProductivityAndCategoriesTimelineKeyFormatter
{
    public static string Format(string timelineType, int ownerId) => timelineType + "/" + ownerId.ToString(CultureInfo.InvariantCulture);
}
