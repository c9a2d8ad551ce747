namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

/// <summary>
/// A field to include in combined activity tables, <c>'&lt;table&gt;/&lt;column&gt;'</c> such as <c>activity/name</c>,
/// optionally only for activities of one summary type or timeline type.
/// </summary>
public record FieldToInclude(string Name, SummaryTypeModel? SummaryType = null, string? TimelineType = null);
