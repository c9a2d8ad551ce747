/*
 * Rejects every AI tag draft of one user on one day and returns the count and tag timeline last
 * change id that the tagging service reports. The tag-editing helper resolves the user from the
 * optional id in the request. Its UserId, not the raw request value, is passed on.
 */
using Oblatix.CyveTor.Server.Ai.Tagging;
using Oblatix.CyveTor.Shared.Client;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class RejectAllAiTagDraftsRequestHandler : IRequestHandler<RejectAllAiTagDraftsRequest, RejectAllAiTagDraftsResponse>
{
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;
    private readonly IClientContextAccessor _clientContextAccessor;
    private readonly AiTaggingService _aiTaggingService;

    public RejectAllAiTagDraftsRequestHandler(
        ServerTagEditingUserHelper tagEditingUserHelper,
        IClientContextAccessor clientContextAccessor,
        AiTaggingService aiTaggingService)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
        _clientContextAccessor = clientContextAccessor;
        _aiTaggingService = aiTaggingService;
    }

    public async Task<RejectAllAiTagDraftsResponse> Handle(RejectAllAiTagDraftsRequest request, CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // Without a day in the request, the date is taken from the client context's time via
        // ToDateOnly, so it comes from the client context rather than from the request.
        var dayDate = request.DayDate ?? _clientContextAccessor.Context.Time.ToDateOnly();

        var result = await _aiTaggingService
            .RejectDraftsAsync(user.UserId, dayDate, cancellationToken)
            .ConfigureAwait(false);

        return new RejectAllAiTagDraftsResponse(
            Count: result.Count,
            TagTimelineLastChangeId: result.TagTimelineLastChangeId
        );
    }
}
