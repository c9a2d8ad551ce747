namespace Oblatix.CyveTor.Shared.Timelines.ExternalSources;

/// <summary>
/// Reads the activities of a timeline whose source is external (a plugin such as a calendar), between two local times.
/// </summary>
public interface IExternalSourceActivityReader
{
    Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime, CancellationToken cancellationToken);
}
