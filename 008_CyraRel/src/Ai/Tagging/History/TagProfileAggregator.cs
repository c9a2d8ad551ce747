/*
 * Reads a stream of activity slices and sums each slice's length per tag. Within each tag it also
 * sums time per application, document group, Git repository, Git branch, application-and-title
 * pair and classified category. When the stream ends, title keywords are extracted once across all
 * tags. Each tag's dictionaries are then cut down to their longest signals of at least a minute,
 * and the profiles are returned longest tag first. All per-tag state lives in a local dictionary
 * of accumulators, so separate calls share nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History
{
    public static partial class TagProfileAggregator
    {
        /// <summary>
        /// Categories are capped at three even when maxSignalsPerKind is larger, because ToProfile
        /// passes the smaller of the two values.
        /// </summary>
        private const int MaxCategories = 3;

        /// <summary>
        /// Signals and categories shorter than one minute are dropped by TopSignals and
        /// TopCategories, and the same threshold is passed to the keyword extractor.
        /// </summary>
        private static readonly TimeSpan MinSignalDuration = TimeSpan.FromSeconds(60);

        // Summary type names as produced by SummaryTypeModel.ToString().
        private static readonly string ApplicationSummaryType = SummaryTypeModel.Application.ToString();
        private static readonly string WebSiteSummaryType = SummaryTypeModel.WebSite.ToString();
        private static readonly string DocumentSummaryType = SummaryTypeModel.Document.ToString();

        /// <summary>
        /// Placeholder document names of the <c>Untitled-12</c> form carry no signal and would
        /// only hide the real documents behind the distinct-top cap, so they are removed entirely.
        /// </summary>
        [GeneratedRegex(@"^untitled[ \-_]?\d*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
        private static partial Regex JunkDocumentNameRegex();

        /// <summary>
        /// maxSignalsPerKind limits each signal list of every tag, and the cancellation token is
        /// applied to the slice enumeration itself.
        /// </summary>
        public static async Task<IReadOnlyList<TagProfile>> AggregateAsync(IAsyncEnumerable<TagProfileFeatureSlice> slices, ResolvedClassifications classifications, int maxSignalsPerKind, CancellationToken cancellationToken = default)
        {
            var byTag = new Dictionary<string, TagAccumulator>(StringComparer.Ordinal);

            await foreach (var slice in slices.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                var duration = slice.EndTime - slice.StartTime;
                // Zero-length or reversed slices are skipped before any accumulator is looked up,
                // so they neither add time nor create a tag entry.
                if (duration <= TimeSpan.Zero) continue;

                var accumulator = GetOrAdd(byTag, slice.Tag);
                // The tag total grows once per slice, but each activity below is credited with the
                // whole slice duration; a 120-second slice holding two activities of the same
                // application gives that application 240 seconds.
                accumulator.Total += duration;

                // Repository and branch come from the first activity in the slice that has one.
                Add(accumulator.GitRepositories, FirstNonEmpty(slice, static a => a.GitRepository), duration);
                // Slices with no repository or branch pass null, which Add ignores.
                Add(accumulator.GitBranches, FirstNonEmpty(slice, static a => a.GitBranch), duration);

                // Group-level signals: applications, document groups and window titles count once per activity.
                foreach (var activity in slice.Activities)
                {
                    // String compare rather than parsing the enum: SummaryTypeModel.ToString() is the stored value.
                    var summaryType = activity.Group?.SummaryType;
                    var groupName = activity.Group?.Name;

                    // Ordinal comparison against the cached ToString values, so the stored text
                    // must match exactly, including case.
                    if (string.Equals(summaryType, ApplicationSummaryType, StringComparison.Ordinal))
                    {
                        Add(accumulator.Applications, groupName, duration);
                        // Titles are recorded only for application groups and are keyed with the
                        // group name as it stands.
                        if (!string.IsNullOrEmpty(activity.Name)) AddTitle(accumulator.Titles, groupName, activity.Name, duration);
                    }
                    else if ((string.Equals(summaryType, WebSiteSummaryType, StringComparison.Ordinal) || string.Equals(summaryType, DocumentSummaryType, StringComparison.Ordinal))
                        && (groupName is null || !JunkDocumentNameRegex().IsMatch(groupName)))
                    {
                        // Placeholder document names carry no signal and would only displace real
                        // documents behind the distinct-top cap, so they are dropped before counting.
                        Add(accumulator.DocumentGroups, groupName, duration);
                    }

                    // Categories come from the configured classifications resolved for the activity.
                    var resolved = classifications.Resolve(activity);
                    // Having either a category or a productivity is enough; the key then holds
                    // whichever half is missing as null.
                    if (resolved.Category is not null || resolved.Productivity is not null)
                    {
                        AddCategory(accumulator.Categories, resolved, duration);
                    }
                }
            }

            // Distinct-top title extraction runs once, over the complete tag set, so it is stable however
            // the slices were streamed.
            var keywordsByTag = TitleKeywordExtractor.Extract(byTag.Values.ToDictionary(static a => a.Tag, static a => (IReadOnlyList<TitleUsage>)a.Titles.Select(static c => new TitleUsage(c.Key.Application, c.Key.Title, c.Value)).ToList(), StringComparer.Ordinal), maxSignalsPerKind, MinSignalDuration);

            // Profiles are ordered by total time, longest first.
            return byTag.Values
                .Where(static a => a.Total > TimeSpan.Zero)
                .OrderByDescending(static a => a.Total)
                .Select(accumulator => accumulator.ToProfile(keywordsByTag[accumulator.Tag], maxSignalsPerKind))
                .ToList();
        }

        /// <summary>
        /// The enumeration is lazy, so it stops at the first activity with a non-empty value and
        /// returns null when there is none.
        /// </summary>
        private static string? FirstNonEmpty(TagProfileFeatureSlice slice, Func<ActivityModel, string?> value) => slice.Activities.Select(value).FirstOrDefault(static a => !string.IsNullOrEmpty(a));

        private static TagAccumulator GetOrAdd(Dictionary<string, TagAccumulator> activityModels, string tag)
        {
            if (!activityModels.TryGetValue(tag, out var accumulator))
            {
                accumulator = new TagAccumulator(tag);
                activityModels[tag] = accumulator;
            }

            return accumulator;
        }

        private static void Add(Dictionary<string, TimeSpan> durations, string? name, TimeSpan duration)
        {
            if (string.IsNullOrEmpty(name)) return;

            // The duration is added to an existing total, or starts a new entry for a name seen
            // for the first time.
            durations[name] = durations.TryGetValue(name, out var existing) ? existing + duration : duration;
        }

        private static void AddTitle(Dictionary<(string Application, string Title), TimeSpan> durations, string? application, string title, TimeSpan duration)
        {
            var key = (application!, title);
            durations[key] = durations.TryGetValue(key, out var existing) ? existing + duration : duration;
        }

        private static void AddCategory(Dictionary<(string Category, string Productivity), TimeSpan> durations, GroupClassification classification, TimeSpan duration)
        {
            var key = (classification.Category!, classification.Productivity!);
            durations[key] = durations.TryGetValue(key, out var existing) ? existing + duration : duration;
        }

        /// <summary>
        /// Holds the mutable running totals for one tag during aggregation; every string-keyed
        /// dictionary uses ordinal comparison.
        /// </summary>
        private sealed class TagAccumulator
        {
            public TagAccumulator(string tag)
            {
                Tag = tag;
            }

            public string Tag { get; }

            public TimeSpan Total { get; set; }

            public Dictionary<string, TimeSpan> Applications { get; } = new(StringComparer.Ordinal);

            public Dictionary<string, TimeSpan> DocumentGroups { get; } = new(StringComparer.Ordinal);

            public Dictionary<string, TimeSpan> GitRepositories { get; } = new(StringComparer.Ordinal);

            public Dictionary<string, TimeSpan> GitBranches { get; } = new(StringComparer.Ordinal);

            /// <summary>Keyed by application + title so titles repeated across applications stay distinct.</summary>
            public Dictionary<(string Application, string Title), TimeSpan> Titles { get; } = new();

            public Dictionary<(string Category, string Productivity), TimeSpan> Categories { get; } = new();

            /// <summary>
            /// Signal lists are trimmed here, while the title keywords arrive already selected from
            /// the extractor.
            /// </summary>
            public TagProfile ToProfile(IReadOnlyList<SignalDuration> titleKeywords, int maxSignalsPerKind) => new(Tag, Total,
                TopSignals(Applications, maxSignalsPerKind), TopSignals(DocumentGroups, maxSignalsPerKind), TopSignals(GitRepositories, maxSignalsPerKind), TopSignals(GitBranches, maxSignalsPerKind),
                titleKeywords, TopCategories(Categories, Math.Min(MaxCategories, maxSignalsPerKind)));

            /// <summary>
            /// Ties are broken by ordinal name, so the output is stable. With durations A 300s, B
            /// 300s and C 59s and a limit of 2, C is filtered out and the result is A, then B.
            /// </summary>
            private static IReadOnlyList<SignalDuration> TopSignals(Dictionary<string, TimeSpan> durations, int maxSignalsPerKind) => durations
                .Where(static a => a.Value >= MinSignalDuration)
                .OrderByDescending(static a => a.Value)
                .ThenBy(static a => a.Key, StringComparer.Ordinal)
                .Take(maxSignalsPerKind)
                .Select(static a => new SignalDuration(a.Key, a.Value))
                .ToList();

            /// <summary>
            /// Ties are broken by category name only, so two entries with the same category but
            /// different productivity keep their relative order.
            /// </summary>
            private static IReadOnlyList<CategorySignal> TopCategories(Dictionary<(string Category, string Productivity), TimeSpan> durations, int maxCategories) => durations
                .Where(static a => a.Value >= MinSignalDuration)
                .OrderByDescending(static a => a.Value)
                .ThenBy(static a => a.Key.Category, StringComparer.Ordinal)
                .Take(maxCategories)
                .Select(static a => new CategorySignal(a.Key.Category, a.Key.Productivity, a.Value))
                .ToList();
        }
    }
}
