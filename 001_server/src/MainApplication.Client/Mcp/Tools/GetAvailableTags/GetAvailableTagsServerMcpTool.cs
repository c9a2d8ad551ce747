/*
 * Exposes the available-tags lookup as a read-only MCP tool. It turns the caller's opaque user id
 * into a numeric one, builds the mediator request from the tool arguments, sends it, and wraps the
 * reply for the client.
 */
using System.ComponentModel;

using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetAvailableTags;

using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetAvailableTags;

[McpServerToolType]
public class GetAvailableTagsServerMcpTool(IMcpMediator mcpMediator, McpUserIdResolver userIdResolver) {
	private readonly IMcpMediator _mcpMediator = mcpMediator;
	private readonly McpUserIdResolver _userIdResolver = userIdResolver;

	[McpServerTool(UseStructuredContent = true, Destructive = false)]
	[Description("Returns list of available tags (tag combinations) for the specified user (current user if not specified), sorted with the most recently used first.")]
	public async Task<GetAvailableTagsServerMcpResponse> GetAvailableTags(GetAvailableTagsServerMcpRequest request, CancellationToken cancellationToken = default) {
		// Resolution must come before building the request, because the mediator request takes an
		// int? rather than the string the client supplied.
		int? userId = await _userIdResolver.ResolveAsync(request.UserId, cancellationToken);

		GetAvailableTagsForMcpRequest mediatorRequest = request.CreateMediatorRequest(userId);
		GetAvailableTagsForMcpResponse response = await _mcpMediator.SendAsync(mediatorRequest, cancellationToken);

		return GetAvailableTagsServerMcpResponse.CreateFromMediatorResponse(response);
	}
}
