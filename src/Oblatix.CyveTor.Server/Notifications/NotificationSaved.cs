namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// A saved notification: before (null where it was created) and after (null where it was deleted).
/// </summary>
public record NotificationSaved(Notification NotificationBeforeSave, Notification NotificationAfterSave);
