/*
 * Maintains the ordered list of pinned item ids in the global application settings. Each action
 * opens a settings updater, replaces the whole pinned list and commits it.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar;

[Authorize, Route("ui-api/calendar")]
public class CalendarController : Controller
{
    private readonly GlobalAppSettings _globalAppSettings;

    public CalendarController(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    [HttpPost, Route("addOrRemovePinnedItem")]
    public async Task AddOrRemovePinnedItem(int itemId, CancellationToken cancellationToken)
    {
        var settings = _globalAppSettings.GetSnapshot();
        // Read from a snapshot taken before the updater is opened; null means nothing has been
        // pinned yet.
        var pinnedItems = settings.GetPinnedItems();

        using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

        if (pinnedItems is null)
        {
            updater.SetPinnedItems(new PinnedItem[] { new(itemId) });
        }
        else
        {
            // Toggles membership: with pinned ids [3, 5], id 5 leaves [3], and id 7 gives [3, 5,
            // 7] with the new id appended last.
            updater.SetPinnedItems(
                pinnedItems
                    .Select(i => i.UserId)
                    .Contains(itemId)
                        ? pinnedItems.Where(i => i.UserId != itemId).ToArray()
                        : pinnedItems.Append(new(itemId)).ToArray());
        }

        await updater.CommitAsync(cancellationToken);
    }

    [HttpPost, Route("reorderPinnedItems")]
    public async Task ReorderPinnedItems(string itemIds, CancellationToken cancellationToken)
    {
        // Expects comma-separated integers such as '3,7,5'. An empty or non-numeric part makes
        // int.Parse throw before the settings are touched, and the given order becomes the stored
        // order.
        var newIdOrder = itemIds.Split(",").Select(int.Parse).ToArray();

        using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

        updater.SetPinnedItems(newIdOrder.Select(id => new PinnedItem(id)).ToArray());
        await updater.CommitAsync(cancellationToken);
    }
}
