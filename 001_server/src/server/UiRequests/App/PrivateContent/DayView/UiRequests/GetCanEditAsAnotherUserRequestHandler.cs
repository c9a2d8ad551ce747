/*
 * Tells the client whether the caller may edit tags as another user. The answer is true when
 * GetUsersForTagEditingAsync returns at least one user and false when it returns none.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetCanEditAsAnotherUserRequestHandler(
    ServerTagEditingUserHelper _tagEditingUserHelper) : IRequestHandler<GetCanEditAsAnotherUserRequest, GetCanEditAsAnotherUserResponse>
{
    public async Task<GetCanEditAsAnotherUserResponse> Handle(GetCanEditAsAnotherUserRequest request, CancellationToken cancellationToken)
    {
        var users = await _tagEditingUserHelper.GetUsersForTagEditingAsync(cancellationToken);

        // Any() stops at the first element, so the users are not fully counted.
        return users.Any()
            ? new(true)
            : new(false);
    }
}
