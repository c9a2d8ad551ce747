/*
 * MCP tool input selecting whose timeline data to consider, with Description attributes telling
 * the client how to fill each parameter. Scope defaults to the current user, and userIds applies
 * only to selectedUsers. The scope and ids are not forwarded as is; the caller resolves them into
 * a UserFilter and passes that to CreateMediatorRequest.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetTimelineAndSummaryTypes;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTimelineAndSummaryTypes;

public record GetTimelineAndSummaryTypesServerMcpRequest(
   [property: Description(
      "Whose data to include. Defaults to currentUser. " +
      "currentUser - only data for the current user. " +
      "allUsers - data for all users the current user is authorized to see. " +
      "selectedUsers - only data for the user ids listed in userIds.")]
   UserFilterScopeModel UserScope = UserFilterScopeModel.CurrentUser,
   [property: Description(
      "User ids to include, as returned in the id column of a users table. " +
      "An id is an opaque string: pass it back as is, do not parse it or make one up. " +
      "Use only when scope is selectedUsers, must include at least one id.")]
   string[]? UserIds = null)
{
   public GetTimelineAndSummaryTypesForMcpRequest CreateMediatorRequest(
      Oblatix.CyveTor.Shared.Timelines.UserFilter userFilter)
   {
      return new GetTimelineAndSummaryTypesForMcpRequest(userFilter);
   }
}
