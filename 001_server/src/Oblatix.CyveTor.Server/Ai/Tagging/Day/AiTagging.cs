namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

/// <summary>
/// Schema constants for group/category and group/productivity requests.
/// </summary>
public static class AiTagGroupedActivitiesRequestFields
{
    /// <summary>
    /// Schema keys: changing a value changes the request schema, not just a name.
    /// </summary>
    public const string GroupCategory = "group/category";

    public const string GroupProductivity = "group/productivity";
}
