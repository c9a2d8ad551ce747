using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

/// <summary>
/// Filters any sequence of timelines, such as all the stored ones, to those the current user is authorized for.
/// </summary>
public static class ServerTimelineAuthorizationReaderExtensions
{
    public static Task<Timeline[]> GetAuthorizedTimelinesAsync(this ServerTimelineAuthorizationReader reader, IEnumerable<Timeline> timelines,
        Operation operation, CancellationToken cancellationToken) =>
        reader.GetAuthorizedTimelinesAsync(timelines.ToArray(), operation, cancellationToken);
}
