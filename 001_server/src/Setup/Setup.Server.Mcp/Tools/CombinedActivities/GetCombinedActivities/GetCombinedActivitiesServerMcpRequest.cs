/*
 * Defines the input record for the combined-activities tool. A caller fills the record, and the
 * Description texts set out the field paths, the OData filter syntax and the defaults for each
 * parameter. The tool class first resolves the caller's opaque UserId string to a numeric id. It
 * then calls CreateMediatorRequest, which copies every other value unchanged into the shared
 * mediator request. The record itself parses and checks nothing: the time strings, the filter
 * expression and MaxRowCount reach the mediator exactly as they were received.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivities;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities.GetCombinedActivities;

/// <summary>
/// The optional parameters default to null or to fixed values, so a caller can send only Fields,
/// FromTime and ToTime. A null SummaryTypes, TimelineKeys or GroupKeys means no filter on that
/// dimension, not an empty match. MaxRowCount defaults to 10000, and IncludeDrafts defaults to
/// false. The stated range of 1 to 10000 is not enforced here.
/// </summary>
public record GetCombinedActivitiesServerMcpRequest(
    [property: Description("Fields to include. Each field name is '<output table>/<column>'. Available fields: " +
                           "activity/name, activity/notes, activity/status, activity/virtualDesktop, activity/workplace, " +
                           "activity/remoteClientAddress, activity/gitRepository, activity/gitBranch, " +
                           "timeline/key, timeline/type, group/key, group/name, group/summaryType, " +
                           "screenshot/sequence, screenshot/time, screenshot/width, screenshot/height, screenshot/fileSize, screenshot/mimeType, " +
                           "environment/id.\n" +
                           "When screenshot fields are requested, combined activities include a screenshotRefs column and the response " +
                           "includes a screenshots table.\n" +
                           "When environment fields are requested, the timelines table includes environmentRef, the screenshots table " +
                           "includes environmentRef (when screenshots are also requested), and the response includes an environments table.\n" +
                           "By default use suggested fields from get timeline and summary type tool.\n" +
                           "Examples:\n" +
                           "- activity names for all timelines: '{\"name\": \"activity/name\"}'\n" +
                           "- group names for WebSite summary type: " +
                           "'{\"name\": \"group/name\", \"summaryType\": \"WebSite\"}'\n" +
                           "- activity names for application timeline: " +
                           "'{\"name\": \"activity/name\", \"timelineType\": \"CyveTor\\Applications\"}'\n" +
                           "- notes for Tag summary type: '{\"name\": \"activity/notes\", \"summaryType\": \"Tag\"}'\n" +
                           "- screenshot times: '{\"name\": \"screenshot/time\"}'\n")]
    FieldToInclude[] Fields,
    [property: Description("From time. Format: 'YYYY-MM-DDTHH:MM:SS'")]
    string FromTime,
    [property: Description("To time. Format: 'YYYY-MM-DDTHH:MM:SS'")]
    string ToTime,
    [property: Description("Summary types filter. Use null for all summary types. This filter is applied to activities before " +
                           "combining them.")]
    SummaryTypeModel[]? SummaryTypes = null,
    [property: Description("Timeline key filter. Use null for all timelines. This filter is applied to activities before " +
                           "combining them.")]
    string[]? TimelineKeys = null,
    [property: Description("Group key filter. Use null for all groups. This filter is applied to activities before " +
                           "combining them.")]
    string[]? GroupKeys = null,
    [property: Description("OData $filter expression to filter activities. All fields except ref fields can be used. " +
                           "Filters are applied BEFORE field filtering, so filters apply to original activities blocks. " +
                           "After filtering, adjacent blocks with identical field values are merged. " +
                           "DateTime values use ISO 8601 format: local times 'YYYY-MM-DDTHH:MM:SS' (with quotes), " +
                           "UTC times YYYY-MM-DDTHH:MM:SSZ (no quotes).\n" +
                           "## Common Filter Patterns\n" +
                           "Single timeline filters:\n" +
                           "- activities with Chrome activity: activities/any(a: contains(a/name, 'Chrome'))\n" +
                           "- filter by application name: activities/any(a: a/group/name eq 'Google Chrome')\n" +
                           "- website activity only: activities/any(a: a/group/summaryType eq 'WebSite')\n" +
                           "Multi-timeline filters (use different iterator variables a, b, c for each condition):\n" +
                           "- Chrome AND GitHub website: " +
                           "activities/any(a: a/group/summaryType eq 'Application' and a/group/name eq 'Google Chrome') " +
                           "and activities/any(b: b/group/summaryType eq 'WebSite' and b/group/name eq 'github.com')\n" +
                           "- active time with VS Code: " +
                           "activities/any(a: a/group/summaryType eq 'ComputerUsage' and a/name eq 'Active') and activities/any(b: b/group/name eq 'Visual Studio Code')\n" +
                           "- afternoon blocks with 'meeting': " +
                           "startTime gt 2025-11-27T12:00:00 and activities/any(a: contains(a/name, 'meeting'))\n" +
                           "Screenshot filters (screenshots are loaded only when a screenshot/* field is selected or 'screenshots/' appears in the filter):\n" +
                           "- blocks with any high-resolution screenshot: screenshots/any(s: s/width gt 1920)\n" +
                           "- blocks with a PNG screenshot: screenshots/any(s: s/mimeType eq 'image/png')\n" +
                           "Environment filters via timeline:\n" +
                           "- activities from a specific environment: activities/any(a: a/timeline/environmentId eq '3fa85f64-5717-4562-b3fc-2c963f66afa6')\n" +
                           "## Important\n" +
                           "When filtering across multiple timelines, use different iterator variables (a, b, c) " +
                           "because each activity comes from a different timeline.")]
    string? Filter = null,
    [property: Description("User id whose data to return, as returned in the id column of a users table. An id is an " +
                           "opaque string: pass it back as is, do not parse it or make one up. Defaults to the current " +
                           "user when not specified.")]
    string? UserId = null,
    [property: Description("Maximum total number of summary rows to return. Default is 10000. Valid range is 1 to 10000.")]
    int MaxRowCount = 10000,
    [property: Description("When true, draft tag activities are returned as well and activity/status is always included, " +
                           "so a draft never merges with a confirmed activity for the same tags. Defaults to false, " +
                           "which excludes drafts like reports in the UI do.")]
    bool IncludeDrafts = false)
{
    // Takes the user id already resolved by the caller instead of reading this record's own UserId
    // string. The string is therefore never forwarded, and a null userId is passed on as null.
    // Call this only after resolution, as the tool method does.
    public GetCombinedActivitiesForMcpRequest CreateMediatorRequest(int? userId)
    {
        // The arguments are positional, so their order must follow the
        // GetCombinedActivitiesForMcpRequest constructor. Several neighbours share a type:
        // FromTime and ToTime are both strings, and TimelineKeys and GroupKeys are both string
        // arrays. Swapping any such pair would still compile but would send values into the wrong
        // filter.
        return new GetCombinedActivitiesForMcpRequest(
            Fields,
            FromTime,
            ToTime,
            SummaryTypes,
            TimelineKeys,
            GroupKeys,
            Filter,
            userId,
            MaxRowCount,
            IncludeDrafts
        );
    }
}
