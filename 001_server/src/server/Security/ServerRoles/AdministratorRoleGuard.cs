/*
 * Stops the signed-in user from removing their own administrator role by throwing a validation
 * error with a dedicated error code. Each check returns early unless it concerns the current user,
 * so changes to other users, and contexts with no user, pass.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public class AdministratorRoleGuard(ServerRoleDatabase serverRoleDatabase, IUserAccessor userAccessor)
{
    private const string OwnAdministratorRoleMessage = "You cannot remove your own administrator role.";

    public async Task AssertNotRemovingOwnAdministratorRoleAsync(int userId, CancellationToken cancellationToken)
    {
        if (!IsCurrentUser(userId))
        {
            return;
        }

        // The check throws only when the user is an administrator right now, so touching a role
        // they don't hold is allowed.
        var administratorIds = await serverRoleDatabase
            .GetServerRoleMembersAsync(ServerRole.Administrator.ServerRoleKey, cancellationToken)
            .ConfigureAwait(false);

        if (administratorIds.Contains(userId))
        {
            throw new ArgumentValidationException(OwnAdministratorRoleMessage,
                ServerRoleErrorCodes.OwnAdministratorRole);
        }
    }

    public void AssertNotRemovingOwnAdministratorRole(int userId, IEnumerable<ServerRoleMember> members)
    {
        if (!IsCurrentUser(userId))
        {
            return;
        }

        // Throws when any listed member is the current user with the administrator role key.
        var removesOwnAdministratorRole = members.Any(m =>
            m.MemberId == userId && m.ResourceRoleKey.Equals(ServerRole.Administrator.ServerRoleKey));

        if (removesOwnAdministratorRole)
        {
            throw new ArgumentValidationException(OwnAdministratorRoleMessage,
                ServerRoleErrorCodes.OwnAdministratorRole);
        }
    }

    public async Task AssertKeepsOwnAdministratorRoleAsync(int[] administratorIds, CancellationToken cancellationToken)
    {
        // An administrator list that leaves out the current user would drop their role, so the
        // check against stored membership decides.
        if (userAccessor.HasValue && !administratorIds.Contains(userAccessor.User.UserId))
        {
            await AssertNotRemovingOwnAdministratorRoleAsync(userAccessor.User.UserId, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private bool IsCurrentUser(int userId)
    {
        return userAccessor.HasValue && userAccessor.User.UserId == userId;
    }
}
