/*
 * Exposes the environment listing as a read-only MCP tool. It builds a user filter from the
 * requested scope and ids, sends the mediator request built with that filter, and wraps the reply
 * for the client.
 */
using System.ComponentModel;

using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetEnvironments;

using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetEnvironments;

[McpServerToolType]
public class GetEnvironmentsServerMcpTool(IMcpMediator mcpMediator, McpUserIdResolver userIdResolver) {
	private readonly IMcpMediator _mcpMediator = mcpMediator;
	private readonly McpUserIdResolver _userIdResolver = userIdResolver;

	[McpServerTool(UseStructuredContent = true, Destructive = false)]
	[Description("Returns list of environments for current user.")]
	public async Task<GetEnvironmentsServerMcpResponse> GetEnvironments(GetEnvironmentsServerMcpRequest request, CancellationToken cancellationToken = default) {
		// The scope and ids are turned into a UserFilter first, with the resolver handling the
		// opaque user ids, because the mediator request accepts only the built filter.
		Shared.Timelines.UserFilter userFilter = await request.UserScope.CreateUserFilterAsync(request.UserIds, _userIdResolver, cancellationToken);

		GetEnvironmentsForMcpRequest mediatorRequest = request.CreateMediatorRequest(userFilter);
		GetEnvironmentsForMcpResponse response = await _mcpMediator.SendAsync(mediatorRequest, cancellationToken);

		return GetEnvironmentsServerMcpResponse.CreateFromMediatorResponse(response);
	}
}
