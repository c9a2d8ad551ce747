/*
 * Adds a user to the administrator role unless the user is already a member, and logs either
 * outcome.
 */
using Oblatix.CyveTor.Server.Security.SecurityTypes;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public static class AdministratorRoleHelper
{
    /// <summary>
    /// Gives the user the administrator role, where they do not have it yet.
    /// </summary>
    public static async Task GrantAsync(ServerRoleDatabase serverRoleDatabase, ServerUser user, SecurityLogger logger, CancellationToken cancellationToken)
    {
        // Reads the role's current members first, so a second grant for the same user only logs.
        var administratorIds = await serverRoleDatabase.GetServerRoleMembersAsync(ServerRole.Administrator.ServerRoleKey, cancellationToken).ConfigureAwait(false);
        if (administratorIds.Contains(user.UserId))
        {
            logger.Log(ConsoleWriterEntryType.Info, $"User '{user.DisplayName}' is already an administrator.");
            return;
        }

        // AddMembersAsync also leaves out ids that are already members, and clears the
        // authorization cache after it writes.
        await serverRoleDatabase.AddMembersAsync(ServerRole.Administrator.ServerRoleKey, cancellationToken, user.UserId).ConfigureAwait(false);
        logger.Log(ConsoleWriterEntryType.Success, $"User '{user.DisplayName}' is now an administrator.");
    }
}
