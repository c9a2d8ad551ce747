/*
 * Finds Windows-type users whose email, after legacy conversion and storage normalization, is also
 * held by another user, compared case-insensitively. Two public views are built on one private
 * scan: the distinct emails, sorted, and the affected users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public static class DuplicateProfileEmailsHelper
{
    public static string[] GetEmailsClearedBySwitch(IReadOnlyCollection<ServerUser> users)
    {
        return GetWindowsHoldersOfSharedEmails(users)
            .Select(holder => holder.Email)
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
        List<EmailHolder> holders = [];
        foreach (ServerUser user in users)
        {
            string? email = MultiMethodUserLookup.NormalizeEmailForStorage(
                LegacyUserConverter.GetEmailAfterConversion(user));
            // Users whose normalized email comes back null are left out and can neither share an
            // email nor lose one.
            if (email != null)
            {
                holders.Add(new EmailHolder(user, email));
            }
        }

        // Counts span all user types, so a Windows user with "a@x" and a password user with "A@X"
        // make that email shared. Only the Windows holder is returned.
        HashSet<string> sharedEmails = holders
            .CountBy(holder => holder.Email, StringComparer.OrdinalIgnoreCase)
            .Where(count => count.Value > 1)
            .Select(count => count.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return holders
            .Where(holder => holder.User.UserType == "Windows" && sharedEmails.Contains(holder.Email))
            .ToArray();
    }

    private record EmailHolder(ServerUser User, string Email)
    {
    }
}
