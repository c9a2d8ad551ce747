using Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

namespace Oblatix.CyveTor.Server.Ai.Tagging.Day;

/// <summary>
/// Within a block of grouped activity: how long an application ran with a document (or web site) open, either of
/// which may be missing.
/// </summary>
public record GroupedActivityItemModel(ActivityModel? Application, ActivityModel? Document, TimeSpan Duration);
