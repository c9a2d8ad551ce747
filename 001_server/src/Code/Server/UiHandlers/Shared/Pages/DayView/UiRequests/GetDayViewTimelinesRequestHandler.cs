/*
 * Builds the day view's timeline data for either the calling user or a user named in the request.
 * It first makes sure that user's server tag timeline exists. It then asks the timelines helper
 * for the personal timelines, using the day-start shift from the global settings, and returns the
 * shift's hours with the users found.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.DayView.UiRequests;

public class GetDayViewTimelinesRequestHandler(
    ServerTagTimelineService serverTagTimelineService,
    IUserAccessor userAccessor,
    TimelinesViewHelper timelinesViewHelper,
    GlobalAppSettings globalAppSettings,
    ServerTagEditingUserHelper tagEditingUserHelper)
    : IRequestHandler<GetDayViewTimelinesRequest, GetDayViewTimelinesResponse>
{
    public async Task<GetDayViewTimelinesResponse> Handle(GetDayViewTimelinesRequest request,
        CancellationToken cancellationToken)
    {
        // This call runs only when a different user's id is given. Its result is discarded, so it
        // is made only for what the call itself does before any timeline work starts.
        if (request.UserId != null && request.UserId != userAccessor.User.UserId)
        {
            await tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        }
        
        await serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(request.UserId ?? userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);

        // The second argument is true whenever the request names a user, even when that id is the
        // caller's own.
        var personalTimelinesResult = await timelinesViewHelper.GetPersonalTimelineResultAsync(
            (request.UserId ?? userAccessor.User.UserId).ToString(),
            request.UserId != null,
            request.IncludeHidden,
            globalAppSettings.GetSnapshot().GetDayStartShift(), cancellationToken).ConfigureAwait(false);

        // The int cast sends the shift as a whole number of hours, so any part below an hour is
        // not sent.
        return new GetDayViewTimelinesResponse((int)personalTimelinesResult.ShiftDayStart.Hours,
            personalTimelinesResult.Users);
    }
}
