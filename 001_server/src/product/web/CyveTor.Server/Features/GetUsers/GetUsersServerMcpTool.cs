/*
 * Exposes the users query as an MCP tool. It turns the requested scope and ids into a UserFilter,
 * builds the query request from it, sends that request through the MCP mediator and maps the reply
 * back to the tool's response shape.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using ModelContextProtocol.Server;


namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;

[McpServerToolType]
public class GetUsersServerMcpTool(
    IMcpMediator mcpMediator,
    McpUserIdResolver userIdResolver
)
{
    private readonly IMcpMediator _mcpMediator = mcpMediator;
    private readonly McpUserIdResolver _userIdResolver = userIdResolver;


    [McpServerTool(
        UseStructuredContent = true,
        Destructive = false
    )]
    [Description("Returns the list of users visible to the current user.")]
    public async Task<GetUsersServerMcpResponse> GetUsers(
        GetUsersServerMcpRequest request,
        CancellationToken cancellationToken = default
    )
    {
        // Runs outside the query handler's try block, so a failure here propagates out of GetUsers
        // instead of becoming Notes.
        var userFilter = await request.UserScope.CreateUserFilterAsync(
            request.UserIds,
            _userIdResolver,
            cancellationToken
        );

        var mediatorRequest = request.CreateMediatorRequest(userFilter);

        var response = await _mcpMediator.SendAsync(
            mediatorRequest,
            cancellationToken
        );

        return GetUsersServerMcpResponse.CreateFromMediatorResponse(response);
    }
}
