/*
 * Answers a day-view request for one environment's timelines. The environment is loaded by id, and
 * its owner's personal timelines are built by the shared view helper using the day-start shift
 * from the global settings snapshot. The result is cut down to the shift hour, the users and a
 * server-timeline flag.
 */
using Oblatix.CyveTor.Server.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class GetTimelinesForEnvironmentRequestHandler : IRequestHandler<GetTimelinesForEnvironmentRequest, GetTimelinesForEnvironmentResponse>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelinesViewHelper _timelinesViewHelper;

    public GetTimelinesForEnvironmentRequestHandler(GlobalAppSettings globalAppSettings, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelinesViewHelper timelinesViewHelper)
    {
        _globalAppSettings = globalAppSettings;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelinesViewHelper = timelinesViewHelper;
    }

    public async Task<GetTimelinesForEnvironmentResponse> Handle(GetTimelinesForEnvironmentRequest request, CancellationToken cancellationToken)
    {
        var environment = await _timelineEnvironmentDatabase.GetAsync(request.EnvironmentId, cancellationToken).ConfigureAwait(false);
        // A missing environment and one without an owner both end here with a null response, so no
        // timeline lookup is made.
        if (environment?.OwnerId is null)
        {
            return null;
        }

        // Timelines are read as the owner, not as another user, and hidden ones are left out.
        var timelinesResult = await _timelinesViewHelper.GetPersonalTimelineResultAsync(environment.OwnerId.ToString(),
                asAnotherUser: false,
                includeHidden: false,
                _globalAppSettings.GetSnapshot().GetDayStartShift(),
                cancellationToken)
            .ConfigureAwait(false);
        // Only the whole hours of the shift are returned, so a shift of 4 h 30 min gives 4.
        return new GetTimelinesForEnvironmentResponse((int)timelinesResult.ShiftDayStart.Hours,
            timelinesResult.Users,
            timelinesResult.ServerTimelineExists);
    }
}
