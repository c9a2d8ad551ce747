using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;

namespace CyveTor.Server.Plugins.Zoom.DataAccess;

/// <summary>
/// Reads the Zoom meetings timeline: the connected account's scheduled meetings (by the user's stored token) that
/// overlap the local times, each from its start (in local time) for its duration.
/// </summary>
public class ActivityReader(DataProvider dataProvider) : IExternalSourceActivityReader
{
    private static readonly ExternalSourceGroup Group = new("zoom", "Zoom", "#2d8cff");

    public async Task<ExternalSourceActivity[]> GetActivitiesAsync(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime,
        CancellationToken cancellationToken)
    {
        var meetings = await dataProvider.GetMeetings().ConfigureAwait(false) ?? [];
        return meetings
            .Where(m => m.StartTime != null)
            .Select(m => (Meeting: m, Start: new DateTimeOffset(m.StartTime!.Value).ToLocalTime()))
            .Where(m => m.Start.DateTime < toLocalTime && m.Start.AddMinutes(m.Meeting.Duration).DateTime > fromLocalTime)
            .Select(m => new ExternalSourceActivity(m.Meeting.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), Group,
                m.Meeting.Topic ?? Group.Name, m.Meeting.Agenda, m.Start, m.Start.AddMinutes(m.Meeting.Duration)))
            .ToArray();
    }
}
