using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Tells which timelines the current user may use: their own, and those of team members they are authorized for.
/// </summary>
public interface ITimelineAuthorizationReader
{
    Task<Timeline[]> GetAuthorizedTimelinesAsync(Timeline[] timelines, Operation operation, CancellationToken cancellationToken);

    Task<bool> HasAccessToTimelineAsync(Timeline timeline, TimelineAccessType accessType, CancellationToken cancellationToken);
}
