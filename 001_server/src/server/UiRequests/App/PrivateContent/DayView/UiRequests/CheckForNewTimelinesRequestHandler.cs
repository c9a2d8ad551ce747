/*
 * Asks TimelinesViewHelper whether timelines exist beyond the keys the client already holds, and
 * wraps the boolean answer in the response.
 */
using Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class CheckForNewTimelinesRequestHandler(
    TimelinesViewHelper _timelinesViewHelper,
    IUserAccessor _userAccessor) : IRequestHandler<CheckForNewTimelinesRequest, CheckForNewTimelinesResponse>
{
    public async Task<CheckForNewTimelinesResponse> Handle(CheckForNewTimelinesRequest request, CancellationToken cancellationToken)
    {
        // A null request.UserId means the current user from IUserAccessor is checked and the third
        // argument is false. A set UserId is used as given, and the flag is true.
        var hasNewTimelines = await _timelinesViewHelper.CheckForNewTimelines(
            request.ExistingTimelineKeys,
            request.UserId ?? _userAccessor.User.UserId,
            request.UserId != null,
            cancellationToken).ConfigureAwait(false);
            
        return new(hasNewTimelines);
    }
}
