/*
 * Extracts Windows SIDs from users and decides whether a saved user change should trigger a team
 * refresh.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public static class ActiveDirectoryGroupMembership
{
    public static IEnumerable<string> GetWindowsSids(ServerUser user)
    {
        return user.UserType switch
        {
            "Windows" => [user.UserKey],
            "MultiMethod" => user.AuthMethods
                ?.Where(method => method.MethodType == "windows")
                .Select(method => method.ExternalKey),
            _ => []
        } ?? [];
    }

    /// <summary>
    /// True for a new user with any SID or an existing user gaining one: before {A}, after {A,B}
    /// gives true, while after {A} alone gives false, so removals never count.
    /// </summary>
    public static bool GainsWindowsSid(UserSaved change)
    {
        if (change.UserAfterSave == null) return false;

        if (change.UserBeforeSave == null) return GetWindowsSids(change.UserAfterSave).Any();

        return GetWindowsSids(change.UserAfterSave).Except(GetWindowsSids(change.UserBeforeSave)).Any();
    }
}
