/*
 * Gathers activity intervals from the real-time change log index of each matching timeline. Each
 * interval becomes an ActivityModel with its group, summary type and requested optional fields,
 * and it is kept only if it passes the summary-type, group, status and OData filters. The kept
 * intervals, clipped to the asked range, are then swept in time order into slices, each holding
 * the activities that run throughout it, and equal neighbouring slices are joined. Nothing is
 * yielded until every timeline has been read, because slices need the intervals of all of them.
 */
using System.Runtime.CompilerServices;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;
using Oblatix.CyveTor.Shared.Equatable;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

/// <summary>
/// Reads the activities of a user's (null: the current user's) timelines between two local times, cut to them, and
/// combines them into slices in which the same activities run, one slice after the other. Name, notes, status, group
/// and timeline are always read; the activity fields gitRepository, gitBranch, virtualDesktop, workplace and
/// remoteClientAddress only where a field <c>activity/&lt;field&gt;</c> asks for them. The OData filter tests each
/// activity.
/// </summary>
public class CombinedActivityReader(ITimelineReader timelineReader, IRealTimeChangeLogIndexProvider indexProvider)
{
    private const string ActivityFieldPrefix = "activity/";
    /// <summary>
    /// Built once per process; the OData filter is compiled against it.
    /// </summary>
    private static readonly IEdmType ActivityEdmType = CreateActivityEdmType();

    public async IAsyncEnumerable<CombinedActivityModel> GetAsync(FieldToInclude[] fields, DateTime fromTime, DateTime toTime, int? userId = null,
        SummaryTypeModel[]? summaryTypes = null, string[]? timelineKeys = null, string[]? groupKeys = null, string? filter = null,
        ActivityStatusFilter statusFilter = ActivityStatusFilter.Any, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A blank filter means no filter. Otherwise the compiled predicate runs on each
        // ActivityModel after the other tests.
        var matches = string.IsNullOrWhiteSpace(filter) ? null : ODataFilter.Compile(filter, ActivityEdmType);
        var activities = new List<(DateTime Start, DateTime End, ActivityModel Activity)>();
        await foreach (var timeline in timelineReader.GetTimelinesAsync(GetTimelinesQuery.User(userId), cancellationToken).ConfigureAwait(false))
        {
            // Three kinds of timeline are skipped: those without a public change log, those whose
            // type has no summary types (GetSummaryType indexes the first one), and, when keys are
            // given, those not listed.
            if (timeline.PublicChangeLog == null || TimelineSummaryTypes.GetSummaryTypes(timeline.Schema.Type.Name).Length == 0
                || timelineKeys is { Length: > 0 } && !timelineKeys.Contains(timeline.TimelineKey, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var index = await indexProvider.GetIndexAsync(timeline, cancellationToken).ConfigureAwait(false);
            var timelineModel = new ActivityTimelineModel(timeline.TimelineKey, timeline.Schema.Type.Name, timeline.EnvironmentId);
            // The index is read a day wider on each side than asked, and the next line clips each
            // activity back. An activity lying wholly outside the range ends with end <= start and
            // is dropped by the test below.
            foreach (var activity in index.GetActivities(fromTime.AddDays(-1), toTime.AddDays(1)))
            {
                // Example: an activity from 08:30 to 10:00, asked for 09:00 to 17:00, becomes
                // 09:00 to 10:00. Only UTC times are converted to local.
                var (start, end) = (Max(ToLocal(activity.Interval.Start), fromTime), Min(ToLocal(activity.Interval.End), toTime));
                var values = index.Get(ChangeLogEntityTypes.Activity, activity.ActivityId)!;
                var groupValues = activity.GroupId is { } groupId ? index.Get(ChangeLogEntityTypes.Group, groupId) : null;
                var summaryType = GetSummaryType(timeline, groupValues);
                var group = CreateGroup(activity, groupValues, summaryType);
                var model = new ActivityModel(activity.Name, activity.Notes, activity.Status,
                    GetOptional(values, fields, "virtualDesktop", summaryType, timelineModel.Type),
                    GetOptional(values, fields, "workplace", summaryType, timelineModel.Type),
                    GetOptional(values, fields, "remoteClientAddress", summaryType, timelineModel.Type),
                    GetOptional(values, fields, "gitRepository", summaryType, timelineModel.Type),
                    GetOptional(values, fields, "gitBranch", summaryType, timelineModel.Type),
                    group, timelineModel);
                // An empty summary type list lets every type through, and an Application activity
                // also passes when ApplicationAndTitle is asked for. When group keys are given,
                // activities without a group are dropped. Every status filter other than Any drops
                // drafts.
                if (end > start
                    && (summaryTypes is not { Length: > 0 } || summaryTypes.Contains(summaryType)
                        || summaryType == SummaryTypeModel.Application && summaryTypes.Contains(SummaryTypeModel.ApplicationAndTitle))
                    && (groupKeys is not { Length: > 0 } || group != null && groupKeys.Contains(group.Key, StringComparer.OrdinalIgnoreCase))
                    && (statusFilter == ActivityStatusFilter.Any || model.Status != nameof(TagActivityStatus.Draft))
                    && (matches == null || matches(model)))
                {
                    activities.Add((start, end, model));
                }
            }
        }

        foreach (var slice in Combine(activities))
        {
            yield return slice;
        }
    }

    private static IEnumerable<CombinedActivityModel> Combine(List<(DateTime Start, DateTime End, ActivityModel Activity)> activities)
    {
        // Every start and end is a boundary, so the set of running activities cannot change
        // between two neighbouring boundaries.
        var boundaries = activities.SelectMany(a => new[] { a.Start, a.End }).Distinct().Order().ToArray();
        var byStart = activities.OrderBy(a => a.Start).ToArray();
        var running = new List<(DateTime Start, DateTime End, ActivityModel Activity)>();
        var next = 0;
        CombinedActivityModel? pending = null;
        for (var i = 0; i + 1 < boundaries.Length; i++)
        {
            var (start, end) = (McpDateTimeFormatter.Format(boundaries[i]), McpDateTimeFormatter.Format(boundaries[i + 1]));
            // An activity ending exactly at the boundary is gone and one starting there joins, so
            // back-to-back activities never share a slice.
            running.RemoveAll(a => a.End <= boundaries[i]);
            while (next < byStart.Length && byStart[next].Start <= boundaries[i])
            {
                running.Add(byStart[next++]);
            }

            // Gaps where nothing runs give no slice, and the pending slice is not stretched across
            // them.
            if (running.Count == 0)
            {
                continue;
            }

            // Sorted by timeline type, timeline key and group key, so the same activities compare
            // equal whatever order they joined in.
            var slice = running.Select(a => a.Activity)
                .OrderBy(a => a.Timeline?.Type, StringComparer.Ordinal).ThenBy(a => a.Timeline?.Key, StringComparer.Ordinal)
                .ThenBy(a => a.Group?.Key, StringComparer.Ordinal)
                .ToReadOnlyEquatableList();
            // Example: A from 9 to 11 and B from 10 to 12 give boundaries 9, 10, 11 and 12. The
            // slices are 9–10 [A], 10–11 [A, B] and 11–12 [B]. Two equal models running 9–10 and
            // 10–11 instead give one slice, 9–11.
            if (pending != null && pending.EndTime == start && pending.Activities.Equals(slice))
            {
                pending = pending with { EndTime = end };
                continue;
            }

            if (pending != null)
            {
                yield return pending;
            }

            pending = new CombinedActivityModel(start, end, slice);
        }

        if (pending != null)
        {
            yield return pending;
        }
    }

    private static ActivityGroupModel? CreateGroup(TimelineActivity activity, EntityValues? group, SummaryTypeModel summaryType)
    {
        // Activities of the Tag summary type are grouped by the tags' display key, which serves as
        // both key and name. No tags means no group.
        if (summaryType == SummaryTypeModel.Tag)
        {
            var tags = activity.Tags.GetDisplayKey();
            return tags.Length == 0 ? null : new ActivityGroupModel(tags, tags, summaryType.ToString());
        }

        var name = group?[ChangeLogEntityTypes.NameField] as string ?? string.Empty;
        // Other groups use their key value, or the name where the key is missing.
        return group == null ? null : new ActivityGroupModel(group["key"] as string ?? name, name, summaryType.ToString());
    }

    /// <summary>
    /// The summary type of an activity of the timeline (of a type that has summary types) with the group's values.
    /// </summary>
    public static SummaryTypeModel GetSummaryType(Timeline timeline, EntityValues? group) =>
        timeline.Schema.Type.Name == ChangeLogSchemas.Document.Type.Name
            ? string.Equals(group?["groupType"] as string, nameof(SummaryTypeModel.WebSite), StringComparison.OrdinalIgnoreCase)
                ? SummaryTypeModel.WebSite
                : SummaryTypeModel.Document
            : TimelineSummaryTypes.GetSummaryTypes(timeline.Schema.Type.Name)[0];

    /// <summary>
    /// A field is read only when a requested field is named activity/&lt;field&gt; in any case, and
    /// its summary type and timeline type, where given, match. For example, activity/gitBranch with
    /// no timeline type reads gitBranch on every timeline.
    /// </summary>
    private static string? GetOptional(EntityValues values, FieldToInclude[] fields, string field, SummaryTypeModel summaryType, string timelineType) =>
        fields.Any(f => string.Equals(f.Name, ActivityFieldPrefix + field, StringComparison.OrdinalIgnoreCase)
                        && (f.SummaryType == null || f.SummaryType == summaryType)
                        && (f.TimelineType == null || string.Equals(f.TimelineType, timelineType, StringComparison.OrdinalIgnoreCase)))
            ? values[field] as string
            : null;

    private static DateTime ToLocal(DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    private static IEdmType CreateActivityEdmType()
    {
        // Lower camel case makes filters use property names such as name and gitBranch.
        var odata = new ODataConventionModelBuilder().EnableLowerCamelCase();
        odata.ComplexType<ActivityModel>();
        return odata.GetEdmModel().FindDeclaredType(typeof(ActivityModel).FullName!).MustNotBeNull();
    }
}
