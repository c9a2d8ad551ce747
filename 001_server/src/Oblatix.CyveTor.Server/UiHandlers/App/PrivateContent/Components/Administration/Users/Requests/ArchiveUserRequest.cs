/*
 * Archives a user on an administrator's request, and can also take away that user's administrator
 * role. Handle first checks that users may be edited and that the token allows editing. It then
 * loads the target user and asks the user service whether the signed-in user may archive that
 * user. Unless the request says to keep the user as administrator, it removes the administrator
 * role. Only after that does it save the archived copy. If the guard or the role removal throws,
 * the user is never archived.
 */
using System.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record ArchiveUserRequest(int UserId, bool KeepUserAsAdministrator) : IRequest<Unit>;

public class ArchiveUserRequestHandler : IRequestHandler<ArchiveUserRequest, Unit>
{
    readonly IUserDatabase _userDatabase;
    readonly IUserService _userService;
    readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    readonly IUserAccessor _userAccessor;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly AdministratorRoleGuard _administratorRoleGuard;

    public ArchiveUserRequestHandler(
        IUserDatabase userDatabase,
        IUserService userService,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        ServerRoleDatabase serverRoleDatabase,
        AdministratorRoleGuard administratorRoleGuard)
    {
        _userDatabase = userDatabase;
        _userService = userService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _serverRoleDatabase = serverRoleDatabase;
        _administratorRoleGuard = administratorRoleGuard;
    }

    public async Task<Unit> Handle(ArchiveUserRequest request, CancellationToken cancellationToken)
    {
        // When users cannot be edited, this handler returns without doing anything, while the
        // sign-in email handler throws a SecurityException in the same case.
        if (!_userService.CanEditUsers)
            return Unit.Value;

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // An unknown user id is not an error here; the request simply ends without changes.
        if (user == null)
            return Unit.Value;

        // The permission is checked against this specific target user and the signed-in user's id,
        // so the handler reads _userAccessor.User here without checking HasValue.
        var hasAllowedOperation = await _userService.CheckAllowedOperationsAsync(
            user,
            _userAccessor.User.UserId,
            ServerUserOperation.Archive,
            cancellationToken);
        if (!hasAllowedOperation)
            throw new SecurityException($"Current user is not allowed to archive user with id {user.UserId}");

        if (!request.KeepUserAsAdministrator)
        {
            // The guard runs before the membership removal, so if it throws, neither the role
            // membership nor the archive state changes.
            await _administratorRoleGuard.AssertNotRemovingOwnAdministratorRoleAsync(user.UserId, cancellationToken)
                .ConfigureAwait(false);
            await _serverRoleDatabase.RemoveMembersAsync(
                    ServerRole.Administrator.ServerRoleKey,
                    cancellationToken,
                    user.UserId)
                .ConfigureAwait(false);
        }

        // What gets saved is the value returned by user.Archive(), not the user as it was loaded.
        await _userDatabase.SaveAsync(user.Archive(), cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
