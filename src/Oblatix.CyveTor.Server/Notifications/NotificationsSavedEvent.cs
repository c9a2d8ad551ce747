namespace Oblatix.CyveTor.Server.Notifications;

/// <summary>
/// The server-sent event telling a user's web client that its notifications changed and are to be read again.
/// </summary>
public record NotificationsSavedEvent;
