namespace Oblatix.CyveTor.Shared.Mcp.Tools.SaveTagActivities;

/// <summary>
/// Notes on the saved tag activities.
/// </summary>
public record SaveTagActivitiesForMcpResponse(string? Notes = null);
