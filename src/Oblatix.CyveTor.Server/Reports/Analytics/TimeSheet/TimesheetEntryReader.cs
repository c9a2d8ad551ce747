/*
 * Builds one TimesheetEntry for each activity on each day. ReadAsync loads the settings, teams,
 * user names and environments once. It then selects the tag timelines with a public change log
 * that match any data source, or all of them when no source is given. Each non-draft activity that
 * has tags is converted to the configured time zone, clamped to the range and split at each
 * shifted day end. Converting before clamping means that day boundaries and range limits compare
 * local wall-clock times.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timesheets;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Reports.Analytics.TimeSheet;

/// <summary>
/// Reads the tag activities of a timesheet's days from the tag timelines of its data sources that the current user may
/// view, split at the (shifted) day starts. Tag proposals are left out; the billable label (<c>tagging.billableLabel</c>)
/// marks time billable and is not shown among the tags.
/// </summary>
public class TimesheetEntryReader(
    ITimelineReader timelineReader,
    IRealTimeChangeLogIndexProvider indexProvider,
    TeamDatabase teamDatabase,
    IUserDatabase userDatabase,
    TimelineEnvironmentDatabase timelineEnvironmentDatabase,
    GlobalAppSettings globalAppSettings)
{
    public async Task<List<TimesheetEntry>> ReadAsync(TimesheetDataSource[] dataSources, DateOnly from, DateOnly to, DayStartShift dayStartShift,
        CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        var timeZone = snapshot.GetTimeZoneInfoOrLocal();
        // When this is unset it is null: no activity is then billable and no tag is removed.
        var billableLabel = snapshot.Get<string?>("tagging.billableLabel");
        var teams = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.TeamId);
        var users = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId, u => u.DisplayName);
        // The dictionary is keyed by EnvironmentId, with a null id mapped to the empty string.
        var environments = (await timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(e => e.Environment.EnvironmentId ?? string.Empty);
        // An empty dataSources array selects every tag timeline; otherwise a timeline is kept if
        // any one source includes it.
        var timelines = await timelineReader.GetTimelinesAsync(GetTimelinesQuery.AllUsers(), cancellationToken)
            .Where(t => t.PublicChangeLog != null && t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
            .Where(t => dataSources.Length == 0 || dataSources.Any(s => Includes(s, t, teams)))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);

        // The range runs from the shifted start of the from day up to the shifted start of the to
        // day, so the to day itself is not included.
        var rangeStart = from.RealDayStartTime(dayStartShift).Value;
        var rangeEnd = to.RealDayStartTime(dayStartShift).Value;
        var entries = new List<TimesheetEntry>();
        foreach (var timeline in timelines)
        {
            var index = await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
            // With no timeline name, the device display name is taken from the timeline's
            // environment, which is passed as null if the timeline's environment is not found.
            var timelineName = timeline.Name ?? timeline.GetDeviceDisplayName(environments.GetValueOrDefault(timeline.EnvironmentId));
            foreach (var activity in index.GetActivities().Where(a => a.Status != "Draft" && a.Tags.Length > 0))
            {
                // An activity wholly outside the range ends up with start at or after end, and the
                // day loop below then adds nothing.
                var start = Max(ToLocal(activity.Interval.Start, timeZone), rangeStart);
                var end = Min(ToLocal(activity.Interval.End, timeZone), rangeEnd);
                var billable = billableLabel != null && activity.Tags.Contains(billableLabel, StringComparer.OrdinalIgnoreCase);
                var tags = activity.Tags.Where(tag => !string.Equals(tag, billableLabel, StringComparison.OrdinalIgnoreCase)).ToArray();
                // For example, with no shift, an activity from 22:00 on day 1 to 02:00 on day 3
                // gives 22:00 to midnight on day 1, the whole of day 2, and midnight to 02:00 on
                // day 3; the loop stops once start reaches end.
                for (var day = start.AsStartDateOnly(dayStartShift); start < end; day = day.AddDays(1))
                {
                    var dayEnd = Min(day.RealDayEndTime(dayStartShift).Value, end);
                    entries.Add(new TimesheetEntry(day, start, dayEnd, tags, activity.Notes, timeline.OwnerId, users.GetValueOrDefault(timeline.OwnerId) ?? string.Empty,
                        timelineName, timeline.Source?.Name ?? "CyveTor", billable));
                    start = dayEnd;
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// A source with neither UserId nor TeamId includes every timeline, and a TeamId whose team is
    /// not found includes none. With both set, both must match.
    /// </summary>
    private static bool Includes(TimesheetDataSource source, Timeline timeline, Dictionary<int, Team> teams) =>
        (source.UserId == null || source.UserId == timeline.OwnerId) &&
        (source.TeamId == null || teams.GetValueOrDefault(source.TeamId.Value)?.Members.Any(m => m.Includes(timeline.OwnerId, timeline.EnvironmentId)) == true);

    /// <summary>
    /// UTC times are moved to the configured zone. Other times are taken as already local and get
    /// Kind Unspecified, so they compare with the range bounds as plain wall-clock values.
    /// </summary>
    private static DateTime ToLocal(DateTime time, TimeZoneInfo timeZone) =>
        time.Kind == DateTimeKind.Utc ? TimeZoneInfo.ConvertTimeFromUtc(time, timeZone) : DateTime.SpecifyKind(time, DateTimeKind.Unspecified);

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
