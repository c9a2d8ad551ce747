/*
 * Exposes timelines as an MCP tool. A call arrives as GetTimelinesServerMcpRequest, whose scope
 * and user ids are first resolved into a UserFilter; the fields, OData filter and that UserFilter
 * then go to the mediator as one request, and the mediator's notes and tables are copied unchanged
 * into the response. The Description texts on the records are what an MCP client reads to learn
 * the parameters and result columns.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelines;
using Oblatix.CyveTor.Shared.Timelines;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelines;

/// <summary>
/// UserScope and UserIds never reach the mediator as they are; the tool folds them into a
/// UserFilter first, so they only matter through that filter.
/// </summary>
public record GetTimelinesServerMcpRequest(
    [property: Description(
        "Fields to include. Available fields: key, type, lastUpdatedUtcTime, firstActivityStartTime, lastActivityEndTime, environment/id, environment/name, environment/application, environment/operatingSystem, user/id, user/username, user/name, user/displayName, user/email, user/status. When environment fields are requested, the timelines table includes environmentRef and the response includes an environments table. Requesting any user/* field adds an ownerRef column to the timelines table pointing to the matching row in the users table. user/id is an opaque string, the value userIds accepts. user/username is null for a user with no single sign-in name. user/displayName is a computed value: user/name if non-empty, else the user's sign-in name without domain, set even when user/username is null."
    )]
        string[] Fields,
    [property: Description(
        "OData $filter to apply to the results. All fields can be used. Use case-insensitive filtering by default. Local times: 'YYYY-MM-DDTHH:MM:SS' (with quotes). UTC times: YYYY-MM-DDTHH:MM:SSZ (no quotes). Examples:\n- type eq 'CyveTor/Applications'\n- environment/id eq '3fa85f64-5717-4562-b3fc-2c963f66afa6'\n- key eq '7c9e6679-7425-40de-944b-e07fc1f90ae7'\n- firstActivityStartTime gt '2024-01-01T00:00:00'\n- lastActivityEndTime ge '2024-12-01T00:00:00'\n- lastUpdatedUtcTime gt 2024-01-01T00:00:00Z\n- type eq 'CyveTor/Documents' and environment/id eq '3fa85f64-5717-4562-b3fc-2c963f66afa6'\n- contains(tolower(type), 'cyvetor')\n- owner/email eq 'user@example.com' (note: filter uses owner/* even though field selectors use user/*)"
    )]
        string? Filter = null,
    [property: Description(
        "Whose data to include. Defaults to currentUser. currentUser - only data for the current user. allUsers - data for all users the current user is authorized to see. selectedUsers - only data for the user ids listed in userIds."
    )]
        UserFilterScopeModel UserScope = UserFilterScopeModel.CurrentUser,
    [property: Description(
        "User ids to include, as returned in the id column of a users table. An id is an opaque string: pass it back as is, do not parse it or make one up. Use only when scope is selectedUsers, must include at least one id."
    )]
        string[]? UserIds = null
)
{
    // Fields and Filter are passed on as given, with no checks here.
    public GetTimelinesForMcpRequest CreateMediatorRequest(UserFilter userFilter)
    {
        return new GetTimelinesForMcpRequest(Fields, Filter, userFilter);
    }
}

/// <summary>
/// Every member defaults to null, so a table the mediator response lacks stays null in the result.
/// </summary>
public record GetTimelinesServerMcpResponse(
    [property: Description("Result notes.")] string? Notes = null,
    [property: Description(
        "Timelines table. Columns depend on selected fields. Includes environmentRef when environment fields are requested. Includes ownerRef when user fields are requested."
    )]
        McpTableModel? Timelines = null,
    [property: Description(
        "Environments table. Contains environments referenced by timelines table. Only returned when environment fields are requested. Fields: ref, id, name, application, operatingSystem."
    )]
        McpTableModel? Environments = null,
    [property: Description(
        "Users table referenced from the timelines table via ownerRef. Emitted only when any user/* field is requested. Includes owners of returned timelines."
    )]
        McpTableModel? Users = null
)
{
    /// <summary>
    /// A plain copy of the four members, with no filtering or reshaping.
    /// </summary>
    public static GetTimelinesServerMcpResponse CreateFromMediatorResponse(GetTimelinesForMcpResponse response)
    {
        return new GetTimelinesServerMcpResponse(response.Notes, response.Timelines, response.Environments, response.Users);
    }
}

/// <summary>
/// The attribute lets the ModelContextProtocol server find this class's tools; both dependencies
/// come in through the constructor.
/// </summary>
[McpServerToolType]
public class GetTimelinesServerMcpTool
{
    private readonly IMcpMediator _mcpMediator;
    private readonly McpUserIdResolver _userIdResolver;

    public GetTimelinesServerMcpTool(IMcpMediator mcpMediator, McpUserIdResolver userIdResolver)
    {
        _mcpMediator = mcpMediator;
        _userIdResolver = userIdResolver;
    }

    /// <summary>
    /// UseStructuredContent returns the response record as structured content, and Destructive =
    /// false marks the tool as not changing data.
    /// </summary>
    [McpServerTool(UseStructuredContent = true, Destructive = false)]
    [Description("Returns list of timelines for current user.")]
    public async Task<GetTimelinesServerMcpResponse> GetTimelines(
        GetTimelinesServerMcpRequest request,
        CancellationToken cancellationToken = default
    )
    {
        // The filter is built first because the mediator request cannot be created without it; the
        // resolver is handed over so the opaque user ids can be resolved.
        var userFilter = await request.UserScope.CreateUserFilterAsync(
            request.UserIds,
            _userIdResolver,
            cancellationToken
        );
        var req = request.CreateMediatorRequest(userFilter);

        // The query runs behind the mediator; this method only adapts the request and response
        // shapes around it.
        var res = await _mcpMediator.SendAsync(req, cancellationToken);

        return GetTimelinesServerMcpResponse.CreateFromMediatorResponse(res);
    }
}
