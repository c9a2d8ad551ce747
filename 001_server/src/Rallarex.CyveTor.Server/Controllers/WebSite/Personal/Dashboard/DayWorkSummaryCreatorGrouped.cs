/*
 * Declares one immutable record that bundles work settings, activity timelines, active-time
 * settings, archived user ids, a date range, a grouping and an hours-of-day window into a single
 * value.
 */
using System.Collections.Frozen;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Activities.Timeline;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Activities.Timeline.Core;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TimelineGrouping;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TimelineGrouping.Core;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;

/// <summary>
/// TGroup only flows into Grouping; record equality compares the ActivityTimeTimelines array by
/// reference, not by its contents.
/// </summary>
public record DayWorkSummaryCreateGroupedParameters<TGroup>(
    WorkSettingsByUserIdParameters WorkSettingsByUserIdParameters,
    ActivityTimeTimeline[] ActivityTimeTimelines,
    ServerActiveTimeSettings ActiveTimeSettings,
    IReadOnlySet<int> ArchivedUserIds,
    DateOnly From,
    DateOnly To,
    WorkTimelineGrouping<TGroup> Grouping,
    TimeOnlyHoursInterval HoursOfDay);
