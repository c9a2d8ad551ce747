/*
 * Reports whether scheduled AI tagging is set up for a user. It reads that user's scoped settings
 * snapshot and answers true only when GetAiTaggingSchedulingStartDate has a value.
 */
using Oblatix.CyveTor.Server.Ai.Tagging.Scheduled;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetAiTaggingScheduledRequestHandler(
    GlobalAppSettings _globalAppSettings,
    ServerTagEditingUserHelper _tagEditingUserHelper) : IRequestHandler<GetAiTaggingScheduledRequest, GetAiTaggingScheduledResponse>
{
    public async Task<GetAiTaggingScheduledResponse> Handle(GetAiTaggingScheduledRequest request, CancellationToken cancellationToken)
    {
        // The user is resolved first, and that user's UserId, not request.UserId, selects the
        // settings scope.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        var snapshot = _globalAppSettings.GetSnapshot(SettingsScopes.User(user.UserId));

        return new GetAiTaggingScheduledResponse(
            snapshot.GetAiTaggingSchedulingStartDate().HasValue);
    }
}
