/*
 * Exposes group lookup as an MCP tool. The tool method first turns the caller's user scope and ids
 * into a user filter. It then folds that filter and the other request values into a mediator
 * request and sends it through the MCP mediator. Finally it copies the mediator's notes and tables
 * into the tool response. The Description attributes on both records become the parameter and
 * field text that MCP clients see, so their wording is part of the tool's contract.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Mediators;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetGroups;
using ModelContextProtocol.Server;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetGroups;

/// <summary>
/// All members except UserScope and UserIds reach the mediator request exactly as the caller sent
/// them. This record does not itself check the field names or the row range stated in the
/// descriptions.
/// </summary>
public record GetGroupsServerMcpRequest(
    [
      Description(
        "Group fields to include. Available fields: key, summaryType, name, timeline/key, timeline/type. When timeline fields are requested, the groups table includes timelineRef and the response includes a timelines table.")
    ]
    string[] Fields,

    [
      Description(
        "Summary type filter. Use null for all summary types.")
    ]
    SummaryTypeModel[]? SummaryTypes = null,

    [
      Description(
        "Timeline key filter. Use null for all timelines.")
    ]
    string[]? TimelineKeys = null,

    [
      Description("Group key filter. Use null for all groups."),
    ]
    string[]? GroupKeys = null,

    [
      Description(
        "OData $filter to apply to the results. All fields can be used. Use only if other filters are not adequate. Use case-insensitive filtering by default.\nExamples:\n- key eq '7c9e6679-7425-40de-944b-e07fc1f90ae7'\n- contains(tolower(name), 'project')\n- summaryType eq 'Application'\n- tolower(summaryType) eq 'document'\n- timeline/key eq '3fa85f64-5717-4562-b3fc-2c963f66afa6'\n- timeline/type eq 'CyveTor/Applications'\n- contains(tolower(name), 'client') and timeline/type eq 'CyveTor/Documents'")
    ]
    string? Filter = null,

    [
      Description(
        "Whose data to include. Defaults to currentUser. currentUser - only data for the current user. allUsers - data for all users the current user is authorized to see. selectedUsers - only data for the user ids listed in userIds."),
    ]
    UserFilterScopeModel UserScope = UserFilterScopeModel.CurrentUser,

    [
      Description(
        "User ids to include, as returned in the id column of a users table. An id is an opaque string: pass it back as is, do not parse it or make one up. Use only when scope is selectedUsers, must include at least one id."),
    ]
    string[]? UserIds = null,

    [
      Description(
        "Maximum number of rows to return. Valid range is 1 to 10000. Default is 10000.")
    ]
    int MaxRowCount = 10000
)
{
  // Takes the already resolved user filter in place of UserScope and UserIds, so the mediator
  // request carries the filter and never the raw scope or ids.
  public GetGroupsForMcpRequest CreateMediatorRequest(
    Shared.Timelines.UserFilter userFilter)
  {
    // Arguments are positional, with the user filter placed between Filter and MaxRowCount.
    // Reordering parameters on either record means updating this call.
    return new GetGroupsForMcpRequest(Fields, SummaryTypes, TimelineKeys, GroupKeys, Filter, userFilter, MaxRowCount);
  }
}

/// <summary>
/// Every member defaults to null, so Timelines stays null whenever the mediator response carries
/// none.
/// </summary>
public record GetGroupsServerMcpResponse(
    [
      Description("Result notes.")
    ]
    string? Notes = null,

    [
      Description("Groups table. Includes timelineRef when timeline fields are requested.")
    ]
    McpTableModel? Groups = null,

    [
      Description(
        "Timelines table. Contains timelines referenced by groups table. Only returned when timeline fields are requested. Fields: ref, key, type.")
    ]
    McpTableModel? Timelines = null
)
{
  /// <summary>
  /// Copies the notes and both tables one to one, with no reshaping at this layer.
  /// </summary>
  public static GetGroupsServerMcpResponse CreateFromMediatorResponse(GetGroupsForMcpResponse response)
  {
    return new GetGroupsServerMcpResponse(response.Notes, response.Groups, response.Timelines);
  }
}

[McpServerToolType]
public class GetGroupsServerMcpTool
{
  private readonly IMcpMediator _mcpMediator;
  private readonly McpUserIdResolver _userIdResolver;

  /// <summary>
  /// Both dependencies arrive through constructor injection and are only read afterwards.
  /// </summary>
  public GetGroupsServerMcpTool(IMcpMediator mcpMediator, McpUserIdResolver userIdResolver)
  {
    _mcpMediator = mcpMediator;
    _userIdResolver = userIdResolver;
  }

  /// <summary>
  /// With structured content enabled, the returned record is sent as structured output, so renaming
  /// its members changes what clients receive.
  /// </summary>
  [
    McpServerTool(UseStructuredContent = true),
    Description(
      "Returns list of groups or tag combinations for current user. Tag combinations can include multiple tags, separated by comma (e.g. 'tag1, tag2').")]
  public async Task<GetGroupsServerMcpResponse> GetGroups(GetGroupsServerMcpRequest request,
      CancellationToken cancellationToken = default)
  {
    // The scope must be resolved before the mediator request is built, because
    // CreateMediatorRequest needs the finished filter. The resolver and cancellation token are
    // passed on for this step.
    var userFilter = await request.UserScope.CreateUserFilterAsync(request.UserIds, _userIdResolver, cancellationToken);

    var mcpMediatorRequest = request.CreateMediatorRequest(userFilter);

    // The same cancellation token flows into the mediator call, so a cancelled tool call also
    // stops the group query.
    var groupsForMcpResponse = await _mcpMediator.SendAsync(mcpMediatorRequest, cancellationToken);

    var serverResponse = GetGroupsServerMcpResponse.CreateFromMediatorResponse(groupsForMcpResponse);

    return serverResponse;
  }
}
