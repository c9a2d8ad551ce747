/*
 * Describes the input for a combined activity summary query and turns it into a mediator request.
 * Fields and the inclusive FromDate to ToDate range are required. Every other parameter is
 * optional: each defaults to null, except MaxRowCount, which defaults to 10000. The Description
 * attribute on each parameter holds the guidance shown to callers, including field names, filter
 * syntax and examples. CreateMediatorRequest forwards every value except the string UserId; in its
 * place it uses an integer user id that its caller passes in.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivitySummary;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities.GetCombinedActivitySummary;

/// <summary>
/// The parameters without a default (Fields, FromDate and ToDate) must be supplied, and the
/// optional ones after them may be left out. Both dates are inclusive, so setting FromDate and
/// ToDate to the same day selects that single day.
/// </summary>
public record GetCombinedActivitySummaryServerMcpRequest(
    [Description("Fields to include. Each field name is '<output table>/<column>'. Available fields: activity/name, activity/notes, activity/status, activity/virtualDesktop, activity/workplace, activity/remoteClientAddress, activity/gitRepository, activity/gitBranch, timeline/key, timeline/type, group/key, group/name, group/summaryType.\nBy default use suggested fields from get timeline and summary type tool.\nExamples:\n" +
            "- activity names for all timelines: '{\"name\": \"activity/name\"}'\n" +
            "- group names for WebSite summary type: '{\"name\": \"group/name\", \"summaryType\": \"WebSite\"}'\n" +
            "- activity names for application timeline: '{\"name\": \"activity/name\", \"timelineType\": \"CyveTor\\Applications\"}'\n" +
            "- notes for Tag summary type: '{\"name\": \"activity/notes\", \"summaryType\": \"Tag\"}'\n")]
    FieldToInclude[] Fields,
    [Description("From date (inclusive). Format: YYYY-MM-DD")]
    DateOnly FromDate,
    [Description("To date (inclusive). Format: YYYY-MM-DD")]
    DateOnly ToDate,
    [Description("Summary types filter. Use null for all summary types. This filter is applied to activities before combining them.")]
    SummaryTypeModel[]? SummaryTypes = null,
    [Description("Timeline key filter. Use null for all timelines. This filter is applied to activities before combining them.")]
    string[]? TimelineKeys = null,
    [Description("Group key filter. Use null for all groups. This filter is applied to activities before combining them.")]
    string[]? GroupKeys = null,
    [Description("OData $filter expression to filter activities. All fields can be used. DateTime values use ISO 8601 format: local times 'YYYY-MM-DDTHH:MM:SS' (with quotes), UTC times YYYY-MM-DDTHH:MM:SSZ (no quotes).\n" +
        "## Common Filter Patterns\n" +
        "Single timeline filters:\n" +
        "- activities with Chrome activity: activities/any(a: contains(a/name, 'Chrome'))\n" +
        "- filter by application name: activities/any(a: a/group/name eq 'Google Chrome')\n" +
        "- website activity only: activities/any(a: a/group/summaryType eq 'WebSite')\n" +
        "Multi-timeline filters (use different iterator variables a, b, c for each condition):\n" +
        "- Chrome AND GitHub website: activities/any(a: a/group/summaryType eq 'Application' and a/group/name eq 'Google Chrome') and activities/any(b: b/group/summaryType eq 'WebSite' and b/group/name eq 'github.com')\n" +
        "- active time with VS Code: activities/any(a: a/group/summaryType eq 'ComputerUsage' and a/name eq 'Active') and activities/any(b: b/group/name eq 'Visual Studio Code')\n" +
        "- afternoon blocks with 'meeting': startTime gt 2025-11-27T12:00:00 and activities/any(a: contains(a/name, 'meeting'))\n" +
        "## Important\n" +
        "When filtering across multiple timelines, use different iterator variables (a, b, c) because each activity comes from a different timeline.")]
    string? Filter = null,
    [Description("Group by time interval into time buckets. Use null for no grouping.")]
    CombinedActivitySummaryGroupByTime? GroupByTime = null,
    [Description("Minimum summary row duration filter. Null for all durations.")]
    TimeSpan? MinDuration = null,
    [Description("User id whose data to return, as returned in the id column of a users table. An id is an opaque string: pass it back as is, do not parse it or make one up. Defaults to the current user when not specified.")]
    string? UserId = null,
    [Description("Maximum total number of summary rows to return. Default is 10000. Valid range is 1 to 10000.")]
    int MaxRowCount = 10000)
{
    // The userId argument takes the place of the record's UserId string in the mediator request.
    // The string is never read here, so any mapping from it to an integer id has to happen before
    // this call.
    public GetCombinedActivitySummaryForMcpRequest CreateMediatorRequest(int? userId)
    {
        // Arguments are positional and must follow the order of the mediator request's
        // constructor. TimelineKeys and GroupKeys are both string arrays, so swapping them would
        // still compile and would quietly exchange the two filters. MaxRowCount is passed on as
        // given.
        return new GetCombinedActivitySummaryForMcpRequest(Fields, FromDate, ToDate, SummaryTypes, TimelineKeys, GroupKeys, Filter, GroupByTime, MinDuration, userId, MaxRowCount);
    }
}
