/*
 * Carries the available-tags result back to the MCP client, copying the notes and the table
 * unchanged from the shared mediator response. Either value may be null.
 */
using System.ComponentModel;

using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetAvailableTags;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAvailableTags;

public record GetAvailableTagsServerMcpResponse(
	[property: Description("Result notes.")] string? Notes = null,
	[property: Description("Available tags table. Columns depend on selected fields.")] McpTableModel? AvailableTags = null) {
	public static GetAvailableTagsServerMcpResponse CreateFromMediatorResponse(GetAvailableTagsForMcpResponse response) => new(response.Notes, response.AvailableTags);
}
