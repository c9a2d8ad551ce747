/*
 * Lists notification kinds, including an in-progress state besides final outcomes.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public enum NotificationType
{
    Info,
    Error,
    InProgress,
    Success,
    Canceled
}
