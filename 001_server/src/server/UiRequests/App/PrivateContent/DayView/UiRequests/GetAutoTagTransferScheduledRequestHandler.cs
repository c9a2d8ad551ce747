/*
 * Reports whether automatic tag transfer is scheduled for a user. The user is resolved through
 * ServerTagEditingUserHelper and that user's scoped settings snapshot is read. The answer is true
 * only when GetAutoTagTransferSchedulingStartDate returns a value.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetAutoTagTransferScheduledRequestHandler(
    GlobalAppSettings _globalAppSettings,
    ServerTagEditingUserHelper _tagEditingUserHelper) : IRequestHandler<GetAutoTagTransferScheduledRequest, GetAutoTagTransferScheduledResponse>
{
    public async Task<GetAutoTagTransferScheduledResponse> Handle(
        GetAutoTagTransferScheduledRequest request,
        CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        var snapshot = _globalAppSettings.GetSnapshot(SettingsScopes.User(user.UserId));
        var startDate = snapshot.GetAutoTagTransferSchedulingStartDate();

        // Only whether the start date is present reaches the client; the date itself is not
        // returned.
        return new GetAutoTagTransferScheduledResponse(startDate.HasValue);
    }
}
