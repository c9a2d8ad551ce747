namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

/// <summary>
/// The group (application, document, web site, tag combination …) of an activity, with its summary type's name.
/// </summary>
public record ActivityGroupModel(string Key, string Name, string SummaryType);
