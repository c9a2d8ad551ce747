/*
 * Archives a user. It checks that the caller has edit rights and a valid token and may archive
 * this particular user, removes the user from the Administrator server role unless the request
 * keeps it, and then saves the archived record. Team memberships are left unchanged.
 */
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.UserProfile.Requests;

public class ArchiveUserRequestHandler(
    IUserDatabase userDatabase,
    IUserService userService,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IUserAccessor userAccessor,
    ServerRoleDatabase serverRoleDatabase,
    AdministratorRoleGuard administratorRoleGuard) : IRequestHandler<ArchiveUserRequest, Unit>
{
    public async Task<Unit> Handle(ArchiveUserRequest request, CancellationToken cancellationToken)
    {
        // Without edit rights the request returns quietly instead of throwing, and the same
        // happens below when the user does not exist.
        if (!userService.CanEditUsers) return Unit.Value;

        authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);

        var serverUser = await userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // No changes needed.
        if (serverUser == null) return Unit.Value;

        // Authorization check: the current user must be allowed to archive this user.
        var isAllowed = await userService.CheckAllowedOperationsAsync(serverUser, userAccessor.User.UserId, ServerUserOperation.Archive, cancellationToken);
        // This check is made per target user, on top of the general edit rights checked above.
        if (!isAllowed)
            throw new SecurityException($"Current user is not allowed to archive user with id {serverUser.UserId}");

        // Optionally keep the archived user as an administrator.
        if (!request.KeepUserAsAdministrator)
        {
            // The guard runs before the removal, so the role is removed only after the guard's
            // check has passed.
            await administratorRoleGuard.AssertNotRemovingOwnAdministratorRoleAsync(serverUser.UserId, cancellationToken).ConfigureAwait(false);
            await serverRoleDatabase.RemoveMembersAsync(ServerRole.Administrator.ServerRoleKey, cancellationToken, serverUser.UserId).ConfigureAwait(false);
        }

        // Note: no change in teams.

        // Archive user.
        await userDatabase.SaveAsync(serverUser.Archive(), cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
