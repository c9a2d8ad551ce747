using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The users the user pinned to the top of the leave calendar, in order (setting <c>calendar.pinnedItems</c>).
/// </summary>
public static class PinnedItemsSettingsExtensions
{
    public static PinnedItem[]? GetPinnedItems(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<PinnedItem[]?>("calendar.pinnedItems");

    public static void SetPinnedItems(this IGlobalAppSettingsWriter writer, PinnedItem[] items) => writer.Update("calendar.pinnedItems", items);
}
