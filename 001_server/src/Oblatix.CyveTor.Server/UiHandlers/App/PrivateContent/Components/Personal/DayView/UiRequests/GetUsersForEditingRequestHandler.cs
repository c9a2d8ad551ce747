/*
 * Lists the users whose tags the caller may edit, as returned by the tag-editing helper, turning
 * each into a display name and a string user id for the day view's user chooser.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetUsersForEditingRequestHandler : IRequestHandler<GetUsersForEditingRequest, GetUsersForEditingResponse>
{
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;

    public GetUsersForEditingRequestHandler(ServerTagEditingUserHelper tagEditingUserHelper)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task<GetUsersForEditingResponse> Handle(GetUsersForEditingRequest request, CancellationToken cancellationToken)
    {
        var users = await _tagEditingUserHelper.GetUsersForTagEditingAsync(cancellationToken).ConfigureAwait(false);
        // The helper's order is kept, and an empty list yields an empty array.
        var mapped = users.Select(u => new ChooseUserForTaggingModel(u.DisplayName, u.UserId.ToString())).ToArray();
        return new GetUsersForEditingResponse(mapped);
    }
}
