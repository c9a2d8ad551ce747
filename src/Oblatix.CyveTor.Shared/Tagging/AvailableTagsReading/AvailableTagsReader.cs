/*
 * Reads one settings snapshot, then combines three sources in order: approved combinations turned
 * into display keys, recent combinations grouped from the timeline's real-time index, and external
 * tags appended after them. Display keys that differ only in case count as duplicates.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Validation;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Indexes.RealTime;

namespace Oblatix.CyveTor.Shared.Tagging.AvailableTagsReading;

/// <summary>
/// Reads the tags a user (null: the current user) may pick from: the allowed combinations, the combinations of their
/// tag timeline's activities of the last days (setting <c>tagging.recentTags.days</c>, 30 by default), most recent
/// first, and, where asked, those of external sources; with the label of billable tags (<c>tagging.billableLabel</c>).
/// </summary>
public class AvailableTagsReader(
    IApprovedTagsContainerReader approvedTagsContainerReader,
    ITagTimelineReader tagTimelineReader,
    IRealTimeChangeLogIndexProvider indexProvider,
    IExternalSourceTagsReader externalSourceTagsReader,
    GlobalAppSettings appSettings,
    TimeProvider timeProvider)
{
    public async Task<AvailableTags> GetAsync(int? userId, bool includeExternalSources, CancellationToken cancellationToken)
    {
        var snapshot = appSettings.GetSnapshot();
        var approvedTags = await approvedTagsContainerReader.GetAsync(userId, cancellationToken).ConfigureAwait(false);
        // A combination that allows additional tags gets the wildcard appended before its display
        // key is built, so its key differs from that of the same tags without it.
        var serverTags = approvedTags.ApprovedTags
            .Select(a => (a.AllowAdditionalTags ? a.Tags.Append(TagCombination.AdditionalTagsWildcard) : a.Tags).GetDisplayKey())
            .ToArray();

        var recentTags = new List<RecentTag>();
        var tagTimeline = await tagTimelineReader.GetTagTimelineAsync(userId, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Without a timeline or public change log there are no recent tags, though external ones
        // may still be added.
        if (tagTimeline?.PublicChangeLog != null)
        {
            // Falls back to 30 only where the setting yields null.
            var days = snapshot.Get<int?>("tagging.recentTags.days") ?? 30;
            var index = await indexProvider.GetIndexAsync(tagTimeline, cancellationToken).ConfigureAwait(false);
            // The start is local now minus the days: for 30 days, noon on the 31st gives noon on
            // the 1st. Untagged activities are skipped. Each key's latest activity supplies its
            // tags and notes, and the group size is its count.
            recentTags.AddRange(index.GetActivities(timeProvider.GetLocalNow().DateTime.AddDays(-days))
                .Where(a => a.Tags.Length > 0)
                .GroupBy(a => a.Tags.GetDisplayKey(), StringComparer.OrdinalIgnoreCase)
                .Select(g => (Latest: g.MaxBy(a => a.Interval.End)!, Count: g.Count()))
                .OrderByDescending(g => g.Latest.Interval.End)
                .Select(g => RecentTag.Create(g.Latest.Tags, g.Latest.Notes, g.Count)));
        }

        if (includeExternalSources)
        {
            // Seeded with the recent keys and grown by each Add, so an external tag is kept only
            // if neither a recent tag nor an earlier external one has its key.
            var known = recentTags.Select(t => t.Tags.GetDisplayKey()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            recentTags.AddRange((await externalSourceTagsReader.GetAsync(userId, cancellationToken).ConfigureAwait(false))
                .Where(t => known.Add(t.Tags.GetDisplayKey())));
        }

        return new AvailableTags(serverTags, recentTags.ToArray(), snapshot.Get<string?>("tagging.billableLabel"));
    }
}
