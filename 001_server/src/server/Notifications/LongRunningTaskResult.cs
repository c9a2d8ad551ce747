/*
 * Lists how a long-running task ended: success, canceled or error.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public enum LongRunningTaskResult
{
    Success,
    Canceled,
    Error
}
