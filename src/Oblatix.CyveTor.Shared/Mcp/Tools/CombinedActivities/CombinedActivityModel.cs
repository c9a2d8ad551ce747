using Oblatix.CyveTor.Shared.Equatable;

namespace Oblatix.CyveTor.Shared.Mcp.Tools.CombinedActivities;

/// <summary>
/// A time slice (local times, <see cref="McpDateTimeFormatter"/>) in which the same activities of several timelines
/// run together: one activity per active timeline.
/// </summary>
public record CombinedActivityModel(string StartTime, string EndTime, ReadOnlyEquatableList<ActivityModel> Activities);
