namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

/// <summary>
/// Stable codes put in the failure document of a rejected incremental sync request,
/// so a client can tell what went wrong.
/// </summary>
public static class SyncErrorCodes
{
    /// <summary>
    /// The server could not be reached.
    /// </summary>
    public const string Unreachable = "unreachable";

    /// <summary>
    /// The server answered but the answer could not be read.
    /// </summary>
    public const string Unreadable = "unreadable";

    /// <summary>
    /// The sync could not reach a decision.
    /// </summary>
    public const string Failed = "failed";
}
