/*
 * Looks up, by timeline type name, which summary types the type's groups have and which fields are
 * suggested for it. Both lookups use one fixed table keyed by the change log schema names, ignore
 * case, and fall back to defaults for types not in the table.
 */
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// The summary types that the groups of each known timeline type have, and the fields that tell most about its
/// activities.
/// </summary>
public static class TimelineSummaryTypes
{
    /// <summary>
    /// The keys ignore case, so a type name given in any casing finds its entry.
    /// </summary>
    private static readonly Dictionary<string, (SummaryTypeModel[] SummaryTypes, string[] SuggestedFields)> ByTimelineType =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [ChangeLogSchemas.Application.Type.Name] = ([SummaryTypeModel.Application, SummaryTypeModel.ApplicationAndTitle], ["group/name", "activity/name"]),
            [ChangeLogSchemas.Document.Type.Name] = ([SummaryTypeModel.Document, SummaryTypeModel.WebSite], ["group/name", "group/summaryType", "activity/name"]),
            [ChangeLogSchemas.ComputerUsage.Type.Name] = ([SummaryTypeModel.ComputerUsage], ["activity/name"]),
            [ChangeLogSchemas.Tag.Type.Name] = ([SummaryTypeModel.Tag], ["group/name", "activity/notes", "activity/status"]),
        };

    /// <summary>
    /// A timeline type not in the table has no summary types, so the result is an empty array,
    /// never null.
    /// </summary>
    public static SummaryTypeModel[] GetSummaryTypes(string timelineType) =>
        ByTimelineType.TryGetValue(timelineType, out var info) ? info.SummaryTypes : [];

    /// <summary>
    /// A timeline type not in the table gets the generic activity name and group name fields.
    /// </summary>
    public static string[] GetSuggestedFields(string timelineType) =>
        ByTimelineType.TryGetValue(timelineType, out var info) ? info.SuggestedFields : ["activity/name", "group/name"];
}
