using System.ComponentModel;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelineAndSummaryTypes;

/// <summary>
/// A timeline type the user's timelines have, with its summary types and the fields worth querying by default.
/// </summary>
public record TimelineTypeInfoModel(
    [property: Description("Timeline type, such as 'CyveTor/Applications'.")] string TimelineType,
    [property: Description("Display name of the timeline type.")] string DisplayName,
    [property: Description("Number of timelines of this type.")] int TimelineCount,
    [property: Description("Summary types that groups of this timeline type have.")] SummaryTypeModel[] SummaryTypes,
    [property: Description("Fields suggested by default for combined activity tools.")] string[] SuggestedFields);
