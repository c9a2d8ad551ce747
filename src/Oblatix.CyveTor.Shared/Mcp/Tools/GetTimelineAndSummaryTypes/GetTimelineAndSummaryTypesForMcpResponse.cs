namespace Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelineAndSummaryTypes;

/// <summary>
/// The timeline types, each with its summary types.
/// </summary>
public record GetTimelineAndSummaryTypesForMcpResponse(string? Notes = null, TimelineTypeInfoModel[]? TimelineTypes = null);
