namespace Oblatix.CyveTor.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Started,
    AlreadyStarted,
    Continue,

    /// <summary>
    /// The server starts no further service and exits (e.g. after <c>initdb</c> has initialized the database).
    /// </summary>
    ExitInstantly
}
