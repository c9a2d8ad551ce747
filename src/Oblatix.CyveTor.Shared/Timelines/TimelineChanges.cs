using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Changes read from a timeline's public change log, with the timeline as it was read.
/// </summary>
public record TimelineChanges(Timeline Timeline, Change[] Changes);
