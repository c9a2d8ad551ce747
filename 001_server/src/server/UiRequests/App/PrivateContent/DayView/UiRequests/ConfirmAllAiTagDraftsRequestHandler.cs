/*
 * Confirms all AI tag drafts for one user on one day. The user is resolved through
 * ServerTagEditingUserHelper, and then AiTaggingService.ConfirmDraftsAsync runs for that user and
 * day. The response carries the count of confirmed drafts and the tag timeline's last change id
 * from the result.
 */
using Oblatix.CyveTor.Server.Ai.Tagging;
using Oblatix.CyveTor.Shared.Client;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class ConfirmAllAiTagDraftsRequestHandler(
    ServerTagEditingUserHelper _tagEditingUserHelper,
    IClientContextAccessor _clientContextAccessor,
    AiTaggingService _aiTaggingService) : IRequestHandler<ConfirmAllAiTagDraftsRequest, ConfirmAllAiTagDraftsResponse>
{
    public async Task<ConfirmAllAiTagDraftsResponse> Handle(ConfirmAllAiTagDraftsRequest request, CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // When DayDate is absent, the day is taken from the client context's Time, converted with
        // ToDateOnly.
        var dayDate = request.DayDate ?? _clientContextAccessor.Context.Time.ToDateOnly();
        var result = await _aiTaggingService.ConfirmDraftsAsync(user.UserId, dayDate, cancellationToken).ConfigureAwait(false);

        return new ConfirmAllAiTagDraftsResponse(
            result.Count,
            result.TagTimelineLastChangeId);
    }
}
