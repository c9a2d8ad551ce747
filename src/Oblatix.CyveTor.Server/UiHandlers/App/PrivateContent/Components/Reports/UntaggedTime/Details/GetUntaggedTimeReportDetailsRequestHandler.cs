/*
 * Builds the untagged-time details from one read of computer-usage and tag activity over the
 * shifted date range. For each user, active time and non-draft tagged time are merged into
 * intervals. Each day allowed by the day-of-week filter then clips every user's active intervals
 * to that day and subtracts that user's own tagged intervals. Rows carry the day type and a leave
 * type, and the response totals are taken over the rows returned.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.UntaggedTime.Details;

/// <summary>
/// Lists, day by day on the counted days of the week, the active computer usage time of the team or users the
/// current user may view and the part of it that no tag (draft tags left out) covers, in hours, with the kind of day
/// and the leave taken; where asked, only the days with untagged time.
/// </summary>
public class GetUntaggedTimeReportDetailsRequestHandler(ReportTimelineActivityReader activityReader, LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase, RangeServiceProvider rangeServiceProvider, TranslationCache translationCache, GlobalAppSettings appSettings)
    : IRequestHandler<GetUntaggedTimeReportDetailsRequest, GetUntaggedTimeReportDetailsResponse>
{
    public async Task<GetUntaggedTimeReportDetailsResponse> Handle(GetUntaggedTimeReportDetailsRequest request, CancellationToken cancellationToken)
    {
        var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
        var activities = await activityReader.GetAsync(["CyveTor/ComputerUsage", "CyveTor/Tags"], request.TeamId, request.UserIds,
            request.From.RealDayStartTime(dayStartShift).Value, request.To.RealDayEndTime(dayStartShift).Value, cancellationToken).ConfigureAwait(false);
        // Keys are owners with active usage, so tags of users without it never enter the sums.
        var activeByUser = ToIntervalsByUser(activities.Where(a => a.Timeline.Schema.Type.Name == "CyveTor/ComputerUsage" && a.Activity.IsActive != false));
        var taggedByUser = ToIntervalsByUser(activities.Where(a => a.Timeline.Schema.Type.Name == "CyveTor/Tags" && a.Activity.Tags.Length > 0
                                                                   && a.Activity.Status != nameof(TagActivityStatus.Draft)));
        var leaves = await leaveService.GetAsync(new LeaveQuery(activeByUser.Keys.ToArray(), request.From, request.To, true), cancellationToken)
            .ConfigureAwait(false);
        var leaveTypes = (await leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.Id);
        var translation = await translationCache.GetTranslationAsync(cancellationToken).ConfigureAwait(false);
        var rangeService = rangeServiceProvider.Create();
        // No hours are passed, so only days of the week are filtered.
        var filter = ReportTimeFilter.Parse(request.DaysOfWeek, null);

        var rows = rangeService.GetAllDays(request.From, request.To).Where(filter.IncludesDay).Select(day =>
        {
            Interval<DateTime>[] dayInterval = [new(day.RealDayStartTime(dayStartShift).Value, day.RealDayEndTime(dayStartShift).Value)];
            // User A with 6h active and 4h tagged plus user B with 3h and no tags gives a row of
            // 9h active and 5h untagged.
            var (active, untagged) = activeByUser.Aggregate((Active: TimeSpan.Zero, Untagged: TimeSpan.Zero), (sum, user) =>
            {
                var dayActive = user.Value.IntersectIntervals(dayInterval).ToArray();
                // A user's tags cover only their own active time, and a user without tags has all
                // of it untagged.
                return (sum.Active + Total(dayActive), sum.Untagged + Total(dayActive.SubtractIntervals(taggedByUser.GetValueOrDefault(user.Key) ?? [])));
            });
            // The first leave covering the day whose type is known is used, across all listed
            // users. One user's leave therefore marks the day's row.
            var leaveType = leaves.Where(l => l.From <= day && l.To >= day).Select(l => leaveTypes.GetValueOrDefault(l.LeaveTypeId)).FirstOrDefault(t => t != null);
            return new UntaggedTimeReportDetailsRow(day, DayWorkTypeInfoViewModel.CreateFromModel(rangeService.GetDayType(day)),
                leaveType == null ? null! : LeaveTypeWithTranslatedName.Create(leaveType, translation), active.TotalHours, untagged.TotalHours);
        }).Where(r => request.UntaggedDays != (int)UntaggedDaysOptions.WithUntaggedTime || r.UntaggedTime > 0).ToArray();
        // The sum and the count of days with untagged time are taken over the rows kept.
        return new GetUntaggedTimeReportDetailsResponse(rows, rows.Sum(r => r.UntaggedTime), rows.Count(r => r.UntaggedTime > 0));
    }

    private static Dictionary<int, Interval<DateTime>[]> ToIntervalsByUser(IEnumerable<ReportActivity> activities) =>
        activities.GroupBy(a => a.Timeline.OwnerId).ToDictionary(g => g.Key, g => g.Select(a => new Interval<DateTime>(a.Start, a.End)).JoinIntervals().ToArray());

    private static TimeSpan Total(IEnumerable<Interval<DateTime>> intervals) => intervals.Aggregate(TimeSpan.Zero, (sum, i) => sum + (i.End - i.Start));
}
