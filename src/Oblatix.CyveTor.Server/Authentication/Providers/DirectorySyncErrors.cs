using Oblatix.CyveTor.Server.Authentication.MultiMethod;

namespace Oblatix.CyveTor.Server.Authentication.Providers;

/// <summary>
/// Why a directory (Windows domain, Microsoft Entra ID) could not be read: the codes stored as an account's last sync
/// error and shown by the sign-in method pages.
/// </summary>
public static class DirectorySyncErrors
{
    /// <summary>The directory did not answer, or not in time.</summary>
    public const string Unreachable = SyncErrorCodes.Unreachable;

    /// <summary>The directory answered but refused to be read, e.g. for a wrong secret or a missing permission.</summary>
    public const string Unreadable = SyncErrorCodes.Unreadable;

    /// <summary>Any other failure.</summary>
    public const string Failed = SyncErrorCodes.Failed;
}
