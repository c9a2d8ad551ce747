/*
 * Finds Windows-type users whose post-conversion email, normalized for storage, is also held by
 * another user, compared case-insensitively. GetWindowsHoldersOfSharedEmails does the counting.
 * The public methods turn its result into either the distinct, sorted emails or the affected
 * users.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class DuplicateProfileEmailsHelper
{
    public static string[] GetEmailsClearedBySwitch(IReadOnlyCollection<ServerUser> users)
    {
        return GetWindowsHoldersOfSharedEmails(users).Select(holder => holder.Email)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static ServerUser[] GetUsersLosingEmail(IReadOnlyCollection<ServerUser> users)
    {
        return GetWindowsHoldersOfSharedEmails(users).Select(holder => holder.User).ToArray();
    }

    private static EmailHolder[] GetWindowsHoldersOfSharedEmails(IReadOnlyCollection<ServerUser> users)
    {
        var holders = new List<EmailHolder>();

        foreach (var user in users)
        {
            // Users whose converted email normalizes to null are skipped, so they never count
            // toward a share.
            if (MultiMethodUserLookup.NormalizeEmailForStorage(LegacyUserConverter.GetEmailAfterConversion(user)) is { } email)
            {
                holders.Add(new EmailHolder(user, email));
            }
        }

        var sharedEmails = holders.CountBy(holder => holder.Email, StringComparer.OrdinalIgnoreCase)
            .Where(pair => pair.Value > 1)
            .Select(pair => pair.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return holders.Where(holder => holder.User.UserType == "Windows" && sharedEmails.Contains(holder.Email)).ToArray();
    }

    private record EmailHolder(ServerUser User, string Email);
}
