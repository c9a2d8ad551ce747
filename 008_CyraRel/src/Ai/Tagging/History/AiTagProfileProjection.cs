/*
 * Converts aggregated tag profiles into the AI-facing records, truncating every duration to whole
 * seconds and turning each empty signal or category list into null so that kind is absent from the
 * model.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Ai.Tagging.History
{
    /// <summary>Projects aggregated tag profiles into their AI-facing form.</summary>
    public static class AiTagProfileProjection
    {
        public static IReadOnlyList<AiTagProfileModel> Project(IEnumerable<TagProfile> profiles) =>
            profiles.Select(Project).ToList();

        private static AiTagProfileModel Project(TagProfile profile) => new AiTagProfileModel(
            profile.Tag, (int)profile.TotalDuration.TotalSeconds, Signals(profile.Applications), Signals(profile.DocumentGroups), Signals(profile.GitRepositories),
            Signals(profile.GitBranches), Signals(profile.TitleKeywords),
            profile.Categories.Count == 0 ? null : profile.Categories.Select(static c =>
                new AiTagProfileCategoryModel(c.Category, c.Productivity, (int)c.Duration.TotalSeconds)).ToList());

        /// <summary>
        /// An empty list becomes null rather than an empty list, and a duration of 90.7 seconds
        /// becomes 90 through the int cast.
        /// </summary>
        private static IReadOnlyList<AiTagProfileSignalModel>? Signals(IReadOnlyList<SignalDuration> signals) =>
            signals.Count == 0 ? null : signals.Select(static s => new AiTagProfileSignalModel(s.Name, (int)s.Duration.TotalSeconds)).ToList();
    }
}
