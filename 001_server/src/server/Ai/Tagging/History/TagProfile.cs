using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

/// <summary>
/// Aggregated profile of how a tag's work is spent over the history window: total duration plus the
/// strongest context signals (applications, document groups, git repos/branches, title keywords, categories).
/// </summary>
public record TagProfile(
    string                            Tag,
    TimeSpan                          TotalDuration,
    IReadOnlyList<SignalDuration>     Applications,
    IReadOnlyList<SignalDuration>     DocumentGroups,
    IReadOnlyList<SignalDuration>     GitRepositories,
    IReadOnlyList<SignalDuration>     GitBranches,
    IReadOnlyList<SignalDuration>     TitleKeywords,
    IReadOnlyList<CategorySignal>     Categories);

/// <summary>A signal value (application name, repo, branch, …) with its accumulated duration.</summary>
public record SignalDuration(
    string      Name,
    TimeSpan    Duration);

/// <summary>A category signal: category name, its productivity classification, and the accumulated duration.</summary>
public record CategorySignal(
    string      Category,
    string      Productivity,
    TimeSpan    Duration);

/// <summary>
/// One per-tag slice of the history window: the tag's activities between <c>StartTime</c> and <c>EndTime</c>.
/// </summary>
public record TagProfileFeatureSlice(
    string                                          Tag,
    DateTime                                        StartTime,
    DateTime                                        EndTime,
    IReadOnlyList<Shared.Mcp.Tools.CombinedActivities.ActivityModel>   Activities);

/// <summary>Aggregated usage of one application+title pair, for ranking distinguishing titles.</summary>
public record TitleUsage(
    string      Application,
    string      Title,
    TimeSpan    Duration);

/// <summary>
/// Filters out tags that accumulated so little work that the profile carries no signal.
/// Such tiny tags fold into one undefined bucket.
/// </summary>
public static class TagProfileNoiseFilter
{
    /// <summary>
    /// Tags below <paramref name="minTotalDuration"/> fold into one undefined bucket. Disabled for non-positive thresholds.
    /// </summary>
    public static TagProfileFoldResult Fold(IReadOnlyList<TagProfile> profiles, TimeSpan minTotalDuration)
    {
         // A zero or negative threshold returns the input untouched and folds nothing.
         if (minTotalDuration <= TimeSpan.Zero) return new TagProfileFoldResult(profiles, Other: null);

        var kept = new List<TagProfile>();
        var dropped = new List<TagProfile>();

        // A tag exactly at the threshold is kept because the test is >=. Both lists keep the input
        // order.
        foreach (var p in profiles)
        {
            (p.TotalDuration >= minTotalDuration ? kept : dropped).Add(p);
        }

        // When nothing falls below the threshold, the input list itself is returned with Other
        // null, so callers test Other for null rather than checking a zero Count. An empty input
        // also ends here.
        if (dropped.Count == 0) return new TagProfileFoldResult(profiles, Other: null);

        // With a 5-minute threshold, tags of 2 and 3 minutes fold into Other with Count 2 and
        // TotalDuration 5 minutes, and their names are listed in input order.
        return new TagProfileFoldResult(
            Profiles: kept,
            Other: new FoldedTags(
                Count: dropped.Count,
                TotalDuration: dropped.Aggregate(TimeSpan.Zero, (sum, p) => sum + p.TotalDuration),
                Tags: dropped.Select(p => p.Tag).ToList()));
    }
}

/// <summary>Result of <see cref="TagProfileNoiseFilter.Fold"/>: substantial tags plus the folded Other bucket (null when none folded).</summary>
public record TagProfileFoldResult(
    IReadOnlyList<TagProfile>   Profiles,
    FoldedTags?                 Other);
