using Oblatix.CyveTor.Shared.SystemInformation;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Creates a user's auto tag timeline: the one a client writes from its device, or the server's own.
/// </summary>
public interface IAutoTagTimelineWriter
{
    /// <summary>
    /// Creates the auto tag timeline of the user (null: the current user) at home on <paramref name="homeEnvironment"/>.
    /// </summary>
    Task<Timeline> CreateAutoTagTimelineAsync(string timelineKey, string? name, int? userId, SystemEnvironment homeEnvironment,
        SystemEnvironment createdFromEnvironment, TimelineProperty[] properties, CancellationToken cancellationToken);

    /// <summary>
    /// Creates the user's auto tag timeline at home on the server.
    /// </summary>
    Task<Timeline> CreateServerAutoTagTimelineAsync(int userId, SystemEnvironment createdFromEnvironment, TimelineProperty[] timelineProperties,
        CancellationToken cancellationToken);
}
