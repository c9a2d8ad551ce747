namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The error codes that user requests answer with, for the client to show the right message.
/// </summary>
public static class UserErrorCodes
{
    public const string DeleteOwnUser = "deleteOwnUser";
    public const string DirectoryAccountRefused = "directoryAccountRefused";
    public const string DuplicateProfileEmail = "duplicateProfileEmail";
    public const string LicenseLimitReached = "licenseLimitReached";
    public const string SyncFailed = "syncFailed";
    public const string UserArchived = "userArchived";
}
