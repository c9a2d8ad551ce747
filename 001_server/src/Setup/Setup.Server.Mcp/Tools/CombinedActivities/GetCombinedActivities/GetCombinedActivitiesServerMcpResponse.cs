/*
 * Defines the output record of the combined-activities tool, built only by copying a mediator
 * response. The result is a set of linked tables. CombinedActivities rows point through
 * activityRefs into Activities, whose groupRef and timelineRef point into Groups and Timelines.
 * Screenshots and Environments appear only when their fields were requested, and they are joined
 * through screenshotRefs and environmentRef.
 */
using System.ComponentModel;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities.GetCombinedActivities;

namespace Oblatix.CyveTor.Server.Mcp.Tools.CombinedActivities.GetCombinedActivities;

/// <summary>
/// Every member defaults to null, so a response can leave out any table, for example Screenshots
/// when no screenshot field was asked for.
/// </summary>
public record GetCombinedActivitiesServerMcpResponse(
    [property: Description("Result notes.")] string? Notes = null,
    [property: Description("Combined activities table. This is the main result table. Fields: startTime, endTime, " +
                           "activityRefs. activityRefs contains activity ref values (or is null when activity details " +
                           "were not requested). Includes screenshotRefs when screenshot fields are requested.")]
    McpTableModel? CombinedActivities = null,
    [property: Description("Activities table. Contains activities referenced by the parent table. Fields: ref, name, " +
                           "notes, groupRef, timelineRef.")]
    McpTableModel? Activities = null,
    [property: Description("Timelines table. Contains timelines referenced by activities table. Fields: ref, key, type. " +
                           "Includes environmentRef when environment fields are requested.")]
    McpTableModel? Timelines = null,
    [property: Description("Groups table. Contains groups referenced by activities table. Fields: ref, key, name, " +
                           "summaryType.")]
    McpTableModel? Groups = null,
    [property: Description("Screenshots table. Contains screenshots referenced by combined activities via " +
                           "screenshotRefs. Only returned when screenshot fields are requested. Fields: ref, sequence, " +
                           "time, width, height, fileSize, mimeType. Includes environmentRef when environment fields " +
                           "are requested.")]
    McpTableModel? Screenshots = null,
    [property: Description("Environments table. Contains environments referenced by timelines and screenshots via " +
                           "environmentRef. Only returned when environment fields are requested. Fields: ref, id. " +
                           "Cross-reference with the getEnvironments tool for full environment details.")]
    McpTableModel? Environments = null
)
{
    // Maps the response one to one and does not filter, reorder or reshape any table. Passing a
    // null response would throw on the first property access.
    public static GetCombinedActivitiesServerMcpResponse CreateFromMediatorResponse(
        GetCombinedActivitiesForMcpResponse response)
    {
        // Named arguments keep this mapping independent of parameter order. A new table needs both
        // a new record parameter and a matching line here.
        return new GetCombinedActivitiesServerMcpResponse(
            Notes: response.Notes,
            CombinedActivities: response.CombinedActivities,
            Activities: response.Activities,
            Timelines: response.Timelines,
            Groups: response.Groups,
            Screenshots: response.Screenshots,
            Environments: response.Environments
        );
    }
}
