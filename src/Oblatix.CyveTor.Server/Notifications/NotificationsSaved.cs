namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// The notifications that one write changed, published by the notification database.
/// </summary>
public record NotificationsSaved(IReadOnlyList<NotificationSaved> Notifications);
