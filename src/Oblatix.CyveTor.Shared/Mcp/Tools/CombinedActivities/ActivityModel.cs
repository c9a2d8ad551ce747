namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

/// <summary>
/// One timeline's activity within a combined activity: what it was, its status (such as <c>Draft</c> for a draft tag)
/// and context, its group and its timeline. Equal activities are equal values.
/// </summary>
public record ActivityModel(
    string? Name,
    string? Notes,
    string? Status,
    string? VirtualDesktop,
    string? Workplace,
    string? RemoteClientAddress,
    string? GitRepository,
    string? GitBranch,
    ActivityGroupModel? Group,
    ActivityTimelineModel? Timeline);
