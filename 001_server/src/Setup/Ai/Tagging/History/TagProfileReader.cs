using Oblatix.CyveTor.Server.Ai.Tagging.Day;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

/// <summary>
/// Loads tagging-feature slices over a wide date range in one read and hands them to
/// <see cref="TagProfileAggregator"/>.
/// </summary>
/// <remarks>
/// The activities and the confirmed tags are requested as two separate summary types,
/// because a combined activity's tag code only carries existing tags. Draft tags are
/// never sliced against: a prompt slice on which the model copied the weakest signal's
/// tag back would count as a confirmation of that tag and inflate its histogram share.
/// </remarks>
public class TagProfileReader(CombinedActivityReader combinedActivityReader)
{
    private static readonly FieldToInclude[] Fields = [new("activity/gitRepository"), new("activity/gitBranch")];

    private static readonly SummaryTypeModel[] SummaryTypes = [SummaryTypeModel.Application, SummaryTypeModel.Document, SummaryTypeModel.WebSite, SummaryTypeModel.Tag];

    /// <summary>Profiles covering <paramref name="fromTime"/> .. <paramref name="toTime"/>.</summary>
    /// <param name="maxSignalsPerKind">
    /// Keeps the strongest signals of each kind per tag and discards the rest.
    /// </param>
    public Task<IReadOnlyList<TagProfile>> GetAsync(DateTime fromTime, DateTime toTime, ResolvedClassifications classifications, int maxSignalsPerKind, int? userId = null, CancellationToken cancellationToken = default)
    {
        var slices = combinedActivityReader.GetAsync(Fields, fromTime, toTime, userId, SummaryTypes, cancellationToken: cancellationToken)
            .SelectMany(ToFeatureSlices);
        return TagProfileAggregator.AggregateAsync(slices, classifications, maxSignalsPerKind, cancellationToken);
    }

    /// <summary>The tagging slices one retrieved window contributes. Public for the feature snapshot.</summary>
    public static IEnumerable<TagProfileFeatureSlice> ToFeatureSlices(CombinedActivityModel slice)
    {
        // Tag entries come back as activities too, so they are split off here. A window holding
        // only tags contributes no slice at all.
        var features = slice.Activities.Where(a => !a.IsTag()).ToList();
        if (features.Count == 0)
            yield break;

        // Parsed only after the window is known to carry features.
        var start = McpDateTimeFormatter.Parse(slice.StartTime);
        var end = McpDateTimeFormatter.Parse(slice.EndTime);
        foreach (var activity in slice.Activities)
        {
            if (!activity.IsTag() || activity.Status == "Draft")
                continue;

            var tag = activity.Group?.Name;
            // Each named tag in the window gets the same time range and the same feature list. Two
            // confirmed tags on one window both count its features.
            if (tag is { Length: > 0 })
                yield return new(tag, start, end, features);
        }
    }
}
