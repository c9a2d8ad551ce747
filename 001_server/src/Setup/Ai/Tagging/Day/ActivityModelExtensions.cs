using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

public static class ActivityModelExtensions
{
    /// <summary>
    /// Resolved once so that IsTag compares the group's summary type ordinally against the enum's
    /// name.
    /// </summary>
    static readonly string TagSummaryType = SummaryTypeModel.Tag.ToString();

    /// <summary>Whether this activity is a tag (existing or suggested) rather than a feature.</summary>
    public static bool IsTag(this ActivityModel activity)
        => string.Equals(activity.Group?.SummaryType, TagSummaryType, StringComparison.Ordinal);
}
