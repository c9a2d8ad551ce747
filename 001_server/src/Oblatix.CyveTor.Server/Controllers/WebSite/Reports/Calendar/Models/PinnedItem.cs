/*
 * Identifies one pinned entry by the id it stores.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;

public record PinnedItem(int UserId);
