/*
 * MCP tool that lists timeline and summary types for a chosen set of users. Each call resolves the
 * requested scope and user ids into a UserFilter through McpUserIdResolver, wraps it in a mediator
 * request, and sends it through IMcpMediator. It then maps the mediator's answer back to the
 * tool's response record. Resolution must come first, because the mediator request carries only
 * the resolved filter, not the raw scope or ids.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelineAndSummaryTypes;
using Oblatix.CyveTor.Shared.Timelines;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelineAndSummaryTypes;

[McpServerToolType]
public class GetTimelineAndSummaryTypesServerMcpTool
{
   private readonly IMcpMediator _mcpMediator;
   private readonly McpUserIdResolver _userIdResolver;
   
   public GetTimelineAndSummaryTypesServerMcpTool(IMcpMediator mcpMediator, McpUserIdResolver userIdResolver)
   {
      _mcpMediator = mcpMediator;
      _userIdResolver = userIdResolver;
   }
   
   [McpServerTool(UseStructuredContent = true)]
   [Description(
      "Returns timeline types and summary types available to the current user. " +
      "Use this tool first to see what kind of data is available " +
      "and which fields should be queried by default for most informative results.")]
   public async Task<GetTimelineAndSummaryTypesServerMcpResponse> GetTimelineAndSummaryTypes(
      GetTimelineAndSummaryTypesServerMcpRequest request,
      CancellationToken cancellationToken = default)
   {
      // The client-facing ids are opaque strings, so they go through the resolver here rather than
      // being parsed. Any failure in this resolution surfaces from the tool call itself.
      UserFilter userFilter = await request.UserScope.CreateUserFilterAsync(
         request.UserIds,
         _userIdResolver,
         cancellationToken);
      GetTimelineAndSummaryTypesForMcpRequest mediatorRequest = request.CreateMediatorRequest(userFilter);
      GetTimelineAndSummaryTypesForMcpResponse mediatorResponse = await _mcpMediator.SendAsync(mediatorRequest, cancellationToken);
      GetTimelineAndSummaryTypesServerMcpResponse response = GetTimelineAndSummaryTypesServerMcpResponse.CreateFromMediatorResponse(mediatorResponse);
      return response;
   }
}
