namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// What a startup service did; every result lets the server go on, except <see cref="ExitInstantly"/>.
/// </summary>
public enum StartupServiceStartResult
{
    Started,
    AlreadyStarted,
    Success,
    Ok,
    Done,
    Completed,
    CompletedSynchronously,

    /// <summary>
    /// The service's work runs in the background, at any time.
    /// </summary>
    CompleteRunAnyTime,
    NoAction,
    Continue,

    /// <summary>
    /// The server starts no further service and exits (e.g. after <c>initdb</c> has initialized the database).
    /// </summary>
    ExitInstantly
}
