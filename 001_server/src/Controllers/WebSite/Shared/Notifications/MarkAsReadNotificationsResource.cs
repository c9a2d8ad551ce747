/*
 * Request body for marking the listed notification ids as read.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Notifications;

public record MarkAsReadNotificationsResource(int[] NotificationIds);
