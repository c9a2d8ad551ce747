/*
 * Deletes a user on an administrator's request. If users cannot be edited, it returns without
 * acting. Otherwise it asserts edit authorization, refuses to delete the caller's own account, and
 * then leaves the deletion to the user service.
 */
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record DeleteUserRequest(int UserId) : IRequest<Unit>;

public class DeleteUserRequestHandler : IRequestHandler<DeleteUserRequest, Unit>
{
    readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    readonly IUserService _userService;
    readonly IUserAccessor _userAccessor;

    public DeleteUserRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserService userService,
        IUserAccessor userAccessor)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userService = userService;
        _userAccessor = userAccessor;
    }

    public async Task<Unit> Handle(DeleteUserRequest request, CancellationToken cancellationToken)
    {
        if (!_userService.CanEditUsers)
            return Unit.Value;

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Edit);

        // The self-delete check runs only when a current user is present; without one, deletion
        // goes ahead. For example, signed-in user 12 asking to delete UserId 12 gets
        // DeleteOwnUser.
        if (_userAccessor.HasValue && _userAccessor.User.UserId == request.UserId)
            throw new ArgumentValidationException("You cannot delete your own user.", UserErrorCodes.DeleteOwnUser);

        // No lookup happens here, so how an unknown id is handled is up to DeleteAsync.
        await _userService.DeleteAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
