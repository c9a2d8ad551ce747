/*
 * Rejects the AI tag draft for one activity, on behalf of the requested user or, when none is
 * given, the signed-in user. It returns the count and tag timeline last change id that the tagging
 * service reports.
 */
using Oblatix.CyveTor.Server.Ai.Tagging;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class RejectAiTagDraftRequestHandler : IRequestHandler<RejectAiTagDraftRequest, RejectAiTagDraftResponse>
{
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;
    private readonly IUserAccessor _userAccessor;
    private readonly AiTaggingService _aiTaggingService;

    public RejectAiTagDraftRequestHandler(ServerTagEditingUserHelper tagEditingUserHelper, IUserAccessor userAccessor, AiTaggingService aiTaggingService)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
        _userAccessor = userAccessor;
        _aiTaggingService = aiTaggingService;
    }

    public async Task<RejectAiTagDraftResponse> Handle(RejectAiTagDraftRequest request, CancellationToken cancellationToken)
    {
        // The helper's result is discarded, but the call is awaited first, so any exception it
        // raises stops the handler before anything is rejected.
        _ = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        // The id comes straight from the request, with the signed-in user's id as fallback, rather
        // than from the helper's result.
        var userId = request.UserId ?? _userAccessor.User.UserId;

        var result = await _aiTaggingService
            .RejectDraftAsync(userId, request.ActivityId, cancellationToken)
            .ConfigureAwait(false);

        return new RejectAiTagDraftResponse(
            Count: result.Count,
            TagTimelineLastChangeId: result.TagTimelineLastChangeId
        );
    }
}
