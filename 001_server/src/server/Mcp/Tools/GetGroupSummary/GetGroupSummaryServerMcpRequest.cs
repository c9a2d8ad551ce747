/*
 * Describes the input of the group summary tool and turns it into the shared mediator request. The
 * Description attributes document each parameter for tool callers. The caller must resolve a
 * UserFilter first and pass it to CreateMediatorRequest, because the mediator request takes that
 * filter in place of the raw scope and ids.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Server.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetGroupSummary;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetGroupSummary;

/// <summary>
/// Only the first four parameters are required. The others default to null (no filter), the
/// current-user scope and a cap of 10_000 rows.
/// </summary>
public record GetGroupSummaryServerMcpRequest(
    [Description("Fields to include. Available fields: key, name, duration")]
    string[] Fields,
    [Description("From date (inclusive). Format: YYYY-MM-DD")]
    DateOnly FromDate,
    [Description("To date (inclusive). Format: YYYY-MM-DD")]
    DateOnly ToDate,
    [Description("Summary type filter.")]
    SummaryTypeModel SummaryType,
    [Description("Timeline key filter. Use null for all timelines.")]
    string[]? TimelineKeys = null,
    [Description("Group key filter. Use null for all groups.")]
    string[]? GroupKeys = null,
    [Description("Group by time interval into time buckets. Use null for no grouping.")]
    GroupByTimeModel? GroupByTime = null,
    [Description("Minimum total duration filter. Null for all durations.")]
    TimeSpan? MinTotalDuration = null,
    [Description("Whose data to include. Defaults to currentUser. " +
                 "currentUser - only data for the current user. " +
                 "allUsers - data for all users the current user is authorized to see. " +
                 "selectedUsers - only data for the user ids listed in userIds.")]
    UserFilterScopeModel UserScope = UserFilterScopeModel.CurrentUser,
    [Description("User ids to include, as returned in the id column of a users table. " +
                 "An id is an opaque string: pass it back as is, do not parse it or make one up. " +
                 "Use only when scope is selectedUsers, must include at least one id.")]
    string[]? UserIds = null,
    [Description("Maximum total number of summary rows to return. Default is 10000. " +
                 "Valid range is 1 to 10000.")]
    int MaxRowCount = 10_000)
{
    // Copies the fields into the mediator request in positional order. UserScope and UserIds are
    // not copied; their meaning reaches the mediator only through the userFilter argument.
    public GetGroupSummaryForMcpRequest CreateMediatorRequest(UserFilter userFilter)
        => new(
            Fields,
            FromDate,
            ToDate,
            SummaryType,
            TimelineKeys,
            GroupKeys,
            GroupByTime,
            MinTotalDuration,
            userFilter,
            MaxRowCount);
}
