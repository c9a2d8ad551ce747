/*
 * Cancels a user's background AI tagging run. The user is first resolved through
 * ServerTagEditingUserHelper, and the resolved UserId, not the raw request value, is passed to
 * AiTagBackgroundRunner.CancelAsync. Unit is returned because there is no data to send back.
 */
using Oblatix.CyveTor.Server.Ai.Tagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class CancelAiTaggingRequestHandler(
    ServerTagEditingUserHelper _tagEditingUserHelper,
    AiTagBackgroundRunner _backgroundRunner) : IRequestHandler<CancelAiTaggingRequest, Unit>
{
    public async Task<Unit> Handle(CancelAiTaggingRequest request, CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        await _backgroundRunner.CancelAsync(user.UserId).ConfigureAwait(false);

        return Unit.Value;
    }
}
