using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Gives a user's (null: the current user's) server tag timeline, creating it where there is none; null for a user
/// that does not exist.
/// </summary>
public interface ITagTimelineWriter
{
    Task<Timeline?> GetOrCreateTagTimelineAsync(int? userId, CancellationToken cancellationToken);
}
