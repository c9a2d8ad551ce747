/*
 * Builds the signed-in user's dashboard for one day from a single read of their computer-usage and
 * tag activity, spanning from the first day of the previous month to the end of the requested day.
 * Active usage and non-draft tagged time are each merged once by JoinIntervals. Local functions
 * then clip them to single days using the day start shift, so every per-day figure cuts the same
 * merged intervals. The handler assembles today's figures, two monthly averages and the month's
 * untagged time. When an expected work time applies, it adds a seven-day history from
 * GetWorkHistoryAsync, which calls back into the same active intervals.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Reporting.ReportQueries;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The current user's dashboard for a day, from their active computer usage and their tags (drafts left out): the
/// day's work, the average active time per work day of the month so far against the month before, and the active
/// time of the month so far that no tag covers (shown where the user tags), and, where the user has an expected work
/// time (their own or the server's), the work history of the week up to the day: each day's active time, and whether
/// it reached the expected work time, or was a leave, a day off, a day before the user's first activity, or a day not
/// over yet.
/// </summary>
public class GetPersonalDayWorkSummaryDashboardRequestHandler(ReportTimelineActivityReader activityReader, LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase, RangeServiceProvider rangeServiceProvider, TranslationCache translationCache, GlobalAppSettings appSettings,
    IUserAccessor userAccessor, AnalyticsService analyticsService, IActivityReportDatabase activityReportDatabase, TimeProvider timeProvider)
    : IRequestHandler<GetPersonalDayWorkSummaryDashboardRequest, GetPersonalDayWorkSummaryDashboardResponse>
{
    public async Task<GetPersonalDayWorkSummaryDashboardResponse> Handle(GetPersonalDayWorkSummaryDashboardRequest request, CancellationToken cancellationToken)
    {
        // The user comes from the accessor, not the request, so the dashboard is only ever for the
        // caller.
        var userId = userAccessor.User.UserId;
        var snapshot = appSettings.GetSnapshot();
        // Every day-to-time conversion below uses this shift, so activity and days agree on where
        // a day begins and ends.
        var dayStartShift = snapshot.GetDayStartShift();
        // A request for the 15th of a month gives the 1st of that month here and the 1st of the
        // month before below.
        var monthStart = new DateOnly(request.Date.Year, request.Date.Month, 1);
        var previousMonthStart = monthStart.AddMonths(-1);
        // The read window covers both monthly averages and the week history, because six days back
        // from any date can never fall before the first of the previous month.
        var activities = await activityReader.GetAsync(["CyveTor/ComputerUsage", "CyveTor/Tags"], null, [userId.ToString(CultureInfo.InvariantCulture)],
            previousMonthStart.RealDayStartTime(dayStartShift).Value, request.Date.RealDayEndTime(dayStartShift).Value, cancellationToken).ConfigureAwait(false);
        // Anything whose IsActive is not false counts as active.
        var active = Join(activities.Where(a => a.Timeline.Schema.Type.Name == "CyveTor/ComputerUsage" && a.Activity.IsActive != false));
        // This is kept separate from the filter below so that showUntaggedTime reacts to any tag
        // activity, including drafts and entries without tags.
        var tagActivities = activities.Where(a => a.Timeline.Schema.Type.Name == "CyveTor/Tags").ToArray();
        var tagged = Join(tagActivities.Where(a => a.Activity.Tags.Length > 0 && a.Activity.Status != nameof(TagActivityStatus.Draft)));
        var rangeService = rangeServiceProvider.Create();

        Interval<DateTime>[] ActiveOn(DateOnly day) =>
            active.IntersectIntervals([new Interval<DateTime>(day.RealDayStartTime(dayStartShift).Value, day.RealDayEndTime(dayStartShift).Value)]).ToArray();

        // The sum covers work days only, so activity on days off is left out of both the total and
        // the divisor. For example, work days of 6h, 8h and 7h give 21h / 3 = 7h. With no work
        // days the result is zero instead of a division by zero.
        TimeSpanSeconds AverageActiveTime(DateOnly from, DateOnly to)
        {
            var workDays = rangeService.GetWorkDays(from, to);
            return workDays.Length == 0 ? TimeSpan.Zero : workDays.Aggregate(TimeSpan.Zero, (sum, day) => sum + Total(ActiveOn(day))) / workDays.Length;
        }

        var leave = (await leaveService.GetAsync(new LeaveQuery([userId], request.Date, request.Date, false), cancellationToken).ConfigureAwait(false))
            .FirstOrDefault();
        var leaveType = leave == null ? null : await leaveTypeDatabase.GetAsync(leave.LeaveTypeId, cancellationToken).ConfigureAwait(false);
        var translation = await translationCache.GetTranslationAsync(cancellationToken).ConfigureAwait(false);
        var today = ActiveOn(request.Date);
        // Each day runs from the month's first day through the request date, and its value is
        // active time minus tagged time. For example, 5h active with 3h of it tagged gives 2h.
        var untaggedByDay = rangeService.GetAllDays(monthStart, request.Date).Select(day => Total(ActiveOn(day).SubtractIntervals(tagged))).ToArray();
        var showUntaggedTime = tagActivities.Length > 0;
        var ownExpectedWorkHours = snapshot.GetWorkTimeCustomWorkTime().FirstOrDefault(s => s.OwnerId == userId)?.ExpectedWorkHours;
        var serverExpectedWorkHours = snapshot.GetWorkTimeExpectedWorkHours();
        // The user's own setting wins even when disabled: an own entry with Enabled false yields
        // null, with no history, though the server setting is enabled.
        var expectedWorkHours = ownExpectedWorkHours == null ? serverExpectedWorkHours.Enabled ? serverExpectedWorkHours.Hours : (double?)null
            : ownExpectedWorkHours.Enabled ? ownExpectedWorkHours.Hours : null;
        // The history passes Total(ActiveOn(day)) as its callback, so its daily times match the
        // rest of the dashboard.
        var workHistory = expectedWorkHours is { } hours
            ? await GetWorkHistoryAsync(userId, request.Date.AddDays(-6), request.Date, TimeSpan.FromHours(hours), rangeService, dayStartShift,
                day => Total(ActiveOn(day)), cancellationToken).ConfigureAwait(false)
            : null;
        // First start and last end are null when today has no active interval. The previous month
        // runs through monthStart minus one day, its last day.
        return new GetPersonalDayWorkSummaryDashboardResponse(
            new PersonalDashboardTodayModel(request.Date, DayWorkTypeInfoViewModel.CreateFromModel(rangeService.GetDayType(request.Date)),
                today.Length == 0 ? null : today[0].Start, today.Length == 0 ? null : today[^1].End, Total(today),
                leaveType == null ? null : LeaveTypeWithTranslatedName.Create(leaveType, translation)),
            new PersonalDashboardDayWorkSummaryMonthlyComparisonModel(AverageActiveTime(monthStart, request.Date),
                AverageActiveTime(previousMonthStart, monthStart.AddDays(-1))),
            showUntaggedTime
                ? new PersonalDashboardUntaggedTimeModel(untaggedByDay.Aggregate(TimeSpan.Zero, (sum, t) => sum + t), untaggedByDay.Count(t => t > TimeSpan.Zero))
                : null,
            workHistory,
            new PersonalDashboardSettingsModel(true, showUntaggedTime, workHistory != null));
    }

    /// <summary>
    /// Classifies each day from `from` to `to`, returning every day's work time whatever its type.
    /// </summary>
    private async Task<PersonalDashboardWorkHistoryModel> GetWorkHistoryAsync(int userId, DateOnly from, DateOnly to, TimeSpan expectedWorkTime,
        RangeService rangeService, DayStartShift dayStartShift, Func<DateOnly, TimeSpan> workTimeOn, CancellationToken cancellationToken)
    {
        var leaves = await leaveService.GetAsync(new LeaveQuery([userId], from, to, false), cancellationToken).ConfigureAwait(false);
        var timelines = await analyticsService.GetTimelinesAsync(["CyveTor/ComputerUsage"], null, [userId.ToString(CultureInfo.InvariantCulture)],
            cancellationToken).ConfigureAwait(false);
        // This is the earliest first-activity date over the user's computer-usage timelines. With
        // none it becomes DateOnly.MaxValue, so every work day without leave is marked
        // NotInsideFirstActiveTime.
        var firstActiveDay = (await activityReportDatabase.GetTimelineActivitySummaries(timelines.Select(t => t.PublishKey).ToArray(), cancellationToken)
                .ToArrayAsync(cancellationToken).ConfigureAwait(false))
            .Select(s => s.FirstActivityStartTime.AsStartDateOnly(dayStartShift)).DefaultIfEmpty(DateOnly.MaxValue).Min();
        var today = timeProvider.GetLocalToday(dayStartShift);
        return new PersonalDashboardWorkHistoryModel(PersonalDashboardWorkHistoryPeriod.Week, rangeService.GetAllDays(from, to).Select(day =>
        {
            var workTime = workTimeOn(day);
            // Order matters: a day off comes first, then leave, then days before first activity.
            // Reaching the target is checked before the "not over yet" test. With 8h expected, a
            // current day of 8.5h shows achieved and one of 5h shows Unknown. A past day of 5h
            // shows not achieved.
            var type = rangeService.GetDayType(day).Type != DayWorkType.WorkDay ? PersonalDashboardWorkHistoryType.NoStatus
                : leaves.Any(l => l.From <= day && day <= l.To) ? PersonalDashboardWorkHistoryType.Leave
                : day < firstActiveDay ? PersonalDashboardWorkHistoryType.NotInsideFirstActiveTime
                : workTime >= expectedWorkTime ? PersonalDashboardWorkHistoryType.ExpectedWorktimeAchieved
                : day >= today ? PersonalDashboardWorkHistoryType.Unknown
                : PersonalDashboardWorkHistoryType.ExpectedWorktimeNotAchieved;
            return new PersonalDashboardWorkHistoryDayModel(day, type, workTime);
        }).ToArray());
    }

    private static Interval<DateTime>[] Join(IEnumerable<ReportActivity> activities) =>
        activities.Select(a => new Interval<DateTime>(a.Start, a.End)).JoinIntervals().ToArray();

    /// <summary>
    /// Overlapping intervals would be counted twice, so callers pass joined intervals.
    /// </summary>
    private static TimeSpan Total(IEnumerable<Interval<DateTime>> intervals) => intervals.Aggregate(TimeSpan.Zero, (sum, i) => sum + (i.End - i.Start));
}
