/*
 * Converts TagProfile values into AiTagProfileModel records. Every duration becomes whole seconds
 * through an int cast. Every empty signal or category list becomes null instead of an empty list.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History;

/// <summary>
/// Projects the server-side primitive <see cref="TagProfile" /> into <see cref="AiTagProfileModel" />,
/// leaving empty signal lists out.
/// </summary>
public static class AiTagProfileProjection
{
    public static IReadOnlyList<AiTagProfileModel> Project(IEnumerable<TagProfile> profiles)
    {
        // ToList runs the projection at once, so the input sequence is enumerated a single time.
        return profiles.Select(Project).ToList();
    }

    private static AiTagProfileModel Project(TagProfile profile)
    {
        return new(
            profile.Tag,
            (int)profile.TotalDuration.TotalSeconds,
            Signals(profile.Applications),
            Signals(profile.DocumentGroups),
            Signals(profile.GitRepositories),
            Signals(profile.GitBranches),
            Signals(profile.TitleKeywords),
            profile.Categories.Count == 0
                ? null
                : profile.Categories
                    .Select(c => new AiTagProfileCategoryModel(c.Category, c.Productivity, (int)c.Duration.TotalSeconds))
                    .ToList());
    }

    /// <summary>
    /// Shared by the five signal kinds; names pass through unchanged and only the duration is
    /// converted.
    /// </summary>
    private static IReadOnlyList<AiTagProfileSignalModel>? Signals(IReadOnlyList<SignalDuration> signals)
    {
        return signals.Count == 0
            ? null
            : signals.Select(s => new AiTagProfileSignalModel(s.Name, (int)s.Duration.TotalSeconds)).ToList();
    }
}
