/*
 * Returns one page of application activity rows for the requested group keys. Activity is read
 * over the whole shifted range, kept only for matching keys, cut into parts by the day and hour
 * filter, sorted by start and then paged. User and device names are then looked up only for the
 * rows on the page.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Groups.Single.Details;

/// <summary>
/// Lists, a page at a time and in time order, the activities of the applications with the keys (comma-separated) of
/// the team or users the current user may view, on the counted days and hours, with their user, device and window
/// title.
/// </summary>
public class GetSingleGroupDetailsRequestHandler(ReportTimelineActivityReader activityReader, IUserDatabase userDatabase,
    TimelineEnvironmentDatabase environmentDatabase, GlobalAppSettings appSettings) : IRequestHandler<GetSingleGroupDetailsRequest, GetSingleGroupDetailsResponse>
{
    public async Task<GetSingleGroupDetailsResponse> Handle(GetSingleGroupDetailsRequest request, CancellationToken cancellationToken)
    {
        // Any group type other than Application is rejected before anything is read.
        if (request.Type != (int)SingleGroupDetailsGroupType.Application)
        {
            throw new ArgumentOutOfRangeException(nameof(request), request.Type, "Only application details can be listed.");
        }

        var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
        // Keys are trimmed, empty entries dropped and case ignored: "Word, excel,," gives Word and
        // excel, and "EXCEL" matches the latter.
        var groupKeys = request.GroupKeys.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var filter = ReportTimeFilter.Parse(request.DaysOfWeek, request.HoursOfDay);
        // Paging counts filtered parts, not activities, so an activity split by the hour filter
        // yields two rows. Page is zero-based: page 2 with size 50 skips 100 rows.
        var activities = (await activityReader.GetAsync(["CyveTor/Applications"], request.TeamId, request.UserIds,
                request.From.RealDayStartTime(dayStartShift).Value, request.To.RealDayEndTime(dayStartShift).Value, cancellationToken).ConfigureAwait(false))
            .Where(a => a.GroupKey != null && groupKeys.Contains(a.GroupKey))
            .SelectMany(a => filter.Apply(a.Start, a.End).Select(part => (Activity: a, part.Start, part.End)))
            .OrderBy(a => a.Start)
            .Skip(request.Page * request.PageSize)
            .Take(request.PageSize)
            .ToArray();
        var users = (await userDatabase.GetUsersAsync(cancellationToken, activities.Select(a => a.Activity.Timeline.OwnerId).Distinct().ToArray())
            .ConfigureAwait(false)).ToDictionary(u => u.UserId);
        // Environments without an id are dropped and repeated ids keep their first entry, so
        // ToDictionary never meets a duplicate key.
        var devices = (await environmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(e => e.Environment.EnvironmentId != null)
            .DistinctBy(e => e.Environment.EnvironmentId)
            .ToDictionary(e => e.Environment.EnvironmentId!, e => e.DeviceDisplayName);
        // A missing user or device shows as an empty string, and the group name falls back to the
        // key. The key is non-null because of the earlier filter.
        return new GetSingleGroupDetailsResponse(activities
            .Select(a => new SingleGroupDetailRowModel(users.GetValueOrDefault(a.Activity.Timeline.OwnerId)?.DisplayName ?? string.Empty,
                devices.GetValueOrDefault(a.Activity.Timeline.EnvironmentId) ?? string.Empty, a.Activity.GroupName ?? a.Activity.GroupKey!,
                a.Activity.GroupKey!, SingleGroupDetailsGroupType.Application, a.Activity.Activity.Name ?? string.Empty, a.Start, a.End, a.End - a.Start))
            .ToArray());
    }
}
