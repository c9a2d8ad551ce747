namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// A member of a team: a user with all their devices, or, with an <see cref="EnvironmentId"/>, only the timelines of
/// that one device.
/// </summary>
public sealed record TeamMember(int UserId, string? EnvironmentId = null)
{
    /// <summary>
    /// Whether the membership covers the timeline of the owner on the environment.
    /// </summary>
    public bool Includes(int ownerId, string? environmentId) =>
        UserId == ownerId && (EnvironmentId == null || EnvironmentId == environmentId);
}
