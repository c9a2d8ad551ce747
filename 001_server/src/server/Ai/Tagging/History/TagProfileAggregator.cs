/*
 * Streams time slices, each with a tag and its activities, and sums their durations into one
 * accumulator per tag. Each slice adds its full length to the tag total, to the first non-empty
 * git repository and branch, and, for every activity, to its application, window title, document
 * or web-site group, and resolved category. After the stream ends, the titles of all tags go to
 * TitleKeywordExtractor in one call. Each accumulator is then cut to the top signals per kind
 * above a one-minute floor. Profiles are returned largest total first.
 */
using System.Text.RegularExpressions;

using Oblatix.CyveTor.Server.Ai.Tagging.FeatureSource;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

/// <summary>
/// Folds per-time slices into <see cref="TagProfile" />s — the per-tag time distribution across
/// applications, documents, repositories, branches, window-title keywords, and productivity
/// categories. Slices without a positive duration are skipped.
/// Titles are attributed to their application; the keyword pass then reduces them to top-N words
/// per tag. Category and productivity come from the user's
/// <see cref="ResolvedClassifications" />.
/// </summary>
public static partial class TagProfileAggregator
{
    /// <summary>
    /// ToProfile uses the smaller of this and maxSignalsPerKind, so a limit of 2 keeps two
    /// categories and a limit of 10 keeps three.
    /// </summary>
    private const int MaxCategories = 3;

    /// <summary>
    /// Signals with less total time than this are dropped.
    /// </summary>
    private static readonly TimeSpan MinSignalDuration = TimeSpan.FromSeconds(60);

    /// <summary>
    /// These enum names are compared ordinally with the group's SummaryType string, so a match
    /// needs identical spelling and case.
    /// </summary>
    private static readonly string ApplicationSummaryType = SummaryTypeModel.Application.ToString();
    private static readonly string WebSiteSummaryType = SummaryTypeModel.WebSite.ToString();
    private static readonly string DocumentSummaryType = SummaryTypeModel.Document.ToString();

    /// <summary>
    /// Placeholder names of untitled documents/tabs, which are not counted as document groups.
    /// </summary>
    [GeneratedRegex(@"^untitled[ \-_]?\d*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JunkDocumentNameRegex();

    public static async Task<IReadOnlyList<TagProfile>> AggregateAsync(
        IAsyncEnumerable<TagProfileFeatureSlice> slices,
        ResolvedClassifications classifications,
        int maxSignalsPerKind,
        CancellationToken cancellationToken = default)
    {
        // Ordinal keys make tags case-sensitive: "Work" and "work" become two separate profiles.
        var byTag = new Dictionary<string, TagAccumulator>(StringComparer.Ordinal);

        await foreach (var slice in slices.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            var duration = slice.EndTime - slice.StartTime;
            // Zero or negative spans, such as an end before its start, are skipped before any
            // accumulator is created, so such slices never produce a profile.
            if (duration <= TimeSpan.Zero)
                continue;

            var acc = GetOrAdd(byTag, slice.Tag);

            acc.Total += duration;
            // Repository and branch are picked independently, each from the first activity that
            // has a value, so they may come from different activities.
            Add(acc.GitRepositories, FirstNonEmpty(slice, a => a.GitRepository), duration);
            Add(acc.GitBranches, FirstNonEmpty(slice, a => a.GitBranch), duration);

            // Every activity gets the whole slice duration, not a share: a 600-second slice with
            // two application activities adds 600 seconds to each application but only 600 to
            // Total.
            foreach (var activity in slice.Activities)
            {
                var summaryType = activity.Group?.SummaryType;
                var groupName = activity.Group?.Name;

                if (string.Equals(summaryType, ApplicationSummaryType, StringComparison.Ordinal))
                {
                    Add(acc.Applications, groupName, duration);

                    // Titles are keyed by application and title together, so the same title under
                    // two applications stays two entries.
                    if (!string.IsNullOrEmpty(activity.Name))
                        AddTitle(acc.Titles, groupName, activity.Name!, duration);
                }
                else if (string.Equals(summaryType, WebSiteSummaryType, StringComparison.Ordinal) ||
                         string.Equals(summaryType, DocumentSummaryType, StringComparison.Ordinal))
                {
                    // A null name passes this check but Add then ignores it; names such as
                    // "Untitled", "untitled-2" or "Untitled 3" match the pattern and are not
                    // counted.
                    if (groupName is null || !JunkDocumentNameRegex().IsMatch(groupName))
                        Add(acc.DocumentGroups, groupName, duration);
                }

                // Classification runs for every activity, whatever its summary type. The result is
                // recorded only when it has a category or a productivity.
                var classification = classifications.Resolve(activity);
                if (classification.Category is not null || classification.Productivity is not null)
                    AddCategory(acc.Categories, classification, duration);
            }
        }

        // All tags' titles are passed together with the same per-kind limit and one-minute floor
        // as the other signals.
        var keywordsByTag = TitleKeywordExtractor.Extract(
            byTag.Values.ToDictionary(
                a => a.Tag,
                a => (IReadOnlyList<TitleUsage>)a.Titles
                    .Select(t => new TitleUsage(t.Key.Application, t.Key.Title, t.Value))
                    .ToList(),
                StringComparer.Ordinal),
            maxSignalsPerKind,
            MinSignalDuration);

        // keywordsByTag is indexed by every tag, so a tag missing from the extractor's result
        // would throw KeyNotFoundException.
        return byTag.Values
            .Where(a => a.Total > TimeSpan.Zero)
            .OrderByDescending(a => a.Total)
            .Select(a => a.ToProfile(keywordsByTag[a.Tag], maxSignalsPerKind))
            .ToList();
    }

    /// <summary>
    /// Returns null when no activity has a non-empty value, and Add then records nothing.
    /// </summary>
    private static string? FirstNonEmpty(TagProfileFeatureSlice slice, Func<ActivityModel, string?> selector)
    {
        return slice.Activities.Select(selector).FirstOrDefault(v => !string.IsNullOrEmpty(v));
    }

    private static TagAccumulator GetOrAdd(Dictionary<string, TagAccumulator> byTag, string tag)
    {
        if (!byTag.TryGetValue(tag, out var acc))
        {
            acc = new(tag);
            byTag[tag] = acc;
        }

        return acc;
    }

    private static void Add(Dictionary<string, TimeSpan> bucket, string? name, TimeSpan duration)
    {
        if (string.IsNullOrEmpty(name))
            return;

        // Sums repeated names: slices of 120 and 30 seconds for the same name leave 150 seconds.
        bucket[name] = bucket.TryGetValue(name, out var existing) ? existing + duration : duration;
    }

    private static void AddTitle(
        Dictionary<(string? Application, string Title), TimeSpan> bucket,
        string? application,
        string title,
        TimeSpan duration)
    {
        var key = (application, title);
        bucket[key] = bucket.TryGetValue(key, out var existing) ? existing + duration : duration;
    }

    private static void AddCategory(
        Dictionary<(string Category, string? Productivity), TimeSpan> bucket,
        GroupClassification classification,
        TimeSpan duration)
    {
        var key = (classification.Category, classification.Productivity);
        bucket[key] = bucket.TryGetValue(key, out var existing) ? existing + duration : duration;
    }

    /// <summary>
    /// Mutable per-tag accumulator used while streaming the time range.
    /// </summary>
    private class TagAccumulator
    {
        public TagAccumulator(string tag)
        {
            Tag = tag;
        }

        public string Tag { get; }

        /// <summary>
        /// Grows once per slice regardless of how many activities the slice holds.
        /// </summary>
        public TimeSpan Total { get; set; }

        public Dictionary<string, TimeSpan> Applications { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, TimeSpan> DocumentGroups { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, TimeSpan> GitRepositories { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, TimeSpan> GitBranches { get; } = new(StringComparer.Ordinal);

        public Dictionary<(string? Application, string Title), TimeSpan> Titles { get; } = new();

        public Dictionary<(string Category, string? Productivity), TimeSpan> Categories { get; } = new();

        /// <summary>
        /// Called after streaming ends. The title keywords arrive already reduced by the extractor,
        /// while the other kinds are cut here.
        /// </summary>
        public TagProfile ToProfile(
            IReadOnlyList<SignalDuration> titleKeywords,
            int maxSignalsPerKind)
        {
            return new(
                Tag,
                Total,
                TopSignals(Applications, maxSignalsPerKind),
                TopSignals(DocumentGroups, maxSignalsPerKind),
                TopSignals(GitRepositories, maxSignalsPerKind),
                TopSignals(GitBranches, maxSignalsPerKind),
                titleKeywords,
                TopCategories(Categories, Math.Min(MaxCategories, maxSignalsPerKind)));
        }

        /// <summary>
        /// Drops entries under 60 seconds, then sorts by duration descending with the ordinal name
        /// as tie-break and keeps the first max. With max 2 and a=90s, b=90s, c=300s, d=45s, the
        /// result is c then a: d is below the floor and b loses the tie.
        /// </summary>
        private static IReadOnlyList<SignalDuration> TopSignals(Dictionary<string, TimeSpan> bucket, int max)
        {
            return bucket
                .Where(kv => kv.Value >= MinSignalDuration)
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(max)
                .Select(kv => new SignalDuration(kv.Key, kv.Value))
                .ToList();
        }

        /// <summary>
        /// Ties are broken by category name only, so equal-time entries with the same category but
        /// different productivity keep their dictionary enumeration order.
        /// </summary>
        private static IReadOnlyList<CategorySignal> TopCategories(
            Dictionary<(string Category, string? Productivity), TimeSpan> bucket,
            int max)
        {
            return bucket
                .Where(kv => kv.Value >= MinSignalDuration)
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key.Category, StringComparer.Ordinal)
                .Take(max)
                .Select(kv => new CategorySignal(kv.Key.Category, kv.Key.Productivity, kv.Value))
                .ToList();
        }
    }
}
