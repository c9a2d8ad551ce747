/*
 * Handles an administration request that restores an archived user. The handler checks edit rights
 * and write access, then loads the user. It asks the user service whether the current user may
 * unarchive that particular user, and saves what Activate returns. Missing edit rights and an
 * unknown ID end the request quietly, but a refused unarchive throws.
 */
using System.Security;
using Autofac;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests
{
    [UiRequest(UiRequestAccess.Administration)]
    public record RestoreUserFromArchiveRequest(int UserId) : IRequest<Unit>;

    public class RestoreUserFromArchiveRequestHandler : IRequestHandler<RestoreUserFromArchiveRequest, Unit>
    {
        private readonly IUserDatabase _userDatabase;
        private readonly IUserService _userService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly IUserAccessor _userAccessor;

        public RestoreUserFromArchiveRequestHandler(
            IUserDatabase userDatabase,
            IUserService userService, 
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IUserAccessor userAccessor
            )
        {
            _userDatabase = userDatabase;
            _userService = userService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
        }


        public async Task<Unit> Handle(RestoreUserFromArchiveRequest request,CancellationToken cancellationToken)
        {
            // Without edit rights the handler returns normally and saves nothing, so the caller
            // sees no error.
            if (!_userService.CanEditUsers)
            {
                return Unit.Value;
            }
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Write);

            var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
            // An unknown user ID likewise returns without saving or reporting anything.
            if (user == null)
            {
                return Unit.Value;
            }
            
            // This check is made per target user, using the loaded user and the current user's ID,
            // so it can only run after the lookup succeeds.
            var currentUserSupportsOperation = await _userService
                .CheckAllowedOperationsAsync(user, _userAccessor.User.UserId, ServerUserOperation.Unarchive,
                    cancellationToken);

            
            if (!currentUserSupportsOperation)
            {
                throw new SecurityException($"Current user is not allowed to unarchive user with id {user.UserId}");
            }
            
            // The value returned by Activate is saved, not the loaded user itself.
            await _userDatabase.SaveAsync(user.Activate(), cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }
    }
}
