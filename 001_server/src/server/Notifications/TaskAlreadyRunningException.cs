/*
 * Exception type with the three usual constructors: no arguments, a message, or a message plus the
 * inner exception that caused it.
 */
namespace Oblatix.CyveTor.Server.Notifications;

public class TaskAlreadyRunningException : Exception
{
    public TaskAlreadyRunningException()
    {
    }

    public TaskAlreadyRunningException(string message) : base(message)
    {
    }

    public TaskAlreadyRunningException(string message, Exception inner) : base(message, inner)
    {
    }
}
