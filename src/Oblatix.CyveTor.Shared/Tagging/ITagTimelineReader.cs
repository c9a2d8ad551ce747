using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Finds a user's (null: the current user's) server tag timeline, where the current user may access it so.
/// </summary>
public interface ITagTimelineReader
{
    Task<Timeline?> GetTagTimelineAsync(int? userId, TimelineAccessType accessType = TimelineAccessType.View, CancellationToken cancellationToken = default);
}
