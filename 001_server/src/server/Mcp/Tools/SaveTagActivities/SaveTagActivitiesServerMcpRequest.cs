/*
 * Carries the activities, tag mode and draft flag that an MCP client sends for saving tag
 * activities. All three go into the shared mediator request in the same order.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools.SaveTagActivities;
using System.ComponentModel;

namespace Oblatix.CyveTor.Server.Mcp.Tools.SaveTagActivities;

public record SaveTagActivitiesServerMcpRequest(
    [Description("Tag activities to save. Maximum number of activities is 10000.")] SaveTagActivityModel[] Activities,
    [Description("Tag mode. Applied when tag activities overlap with existing tags.")] TagModeModel TagMode,
    [Description("When true, all activities are saved as drafts. Defaults to false. Draft activities are shown on the day view but are excluded from reports until a user confirms them.")] bool SaveAsDraft = false)
{
    public SaveTagActivitiesForMcpRequest CreateMediatorRequest()
        => new(Activities, TagMode, SaveAsDraft);
}
