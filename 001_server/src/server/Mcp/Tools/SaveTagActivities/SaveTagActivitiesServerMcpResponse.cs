/*
 * Returns only the mediator's result notes to the MCP client after tag activities are saved, and
 * the notes may be null.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveTagActivities;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveTagActivities;

public record SaveTagActivitiesServerMcpResponse([Description("Result notes.")] string? Notes = null)
{
    public static SaveTagActivitiesServerMcpResponse CreateFromMediatorResponse(SaveTagActivitiesForMcpResponse response)
        => new(response.Notes);
}
