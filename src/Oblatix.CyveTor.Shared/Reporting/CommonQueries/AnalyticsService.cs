using System.Globalization;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Reporting.CommonQueries;

/// <summary>
/// Selects the timelines a report covers among those the current user may view: of a team's members (team 0: of
/// everybody), of the users with the ids, or else the current user's; optionally only of the timeline types.
/// </summary>
public class AnalyticsService(ITimelineReader timelineReader, TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
    public async Task<Timeline[]> GetTimelinesAsync(string[]? timelineTypes, int? teamId, string[]? userIds, CancellationToken cancellationToken)
    {
        var team = teamId is > 0 ? await teamDatabase.GetAsync(teamId.Value, cancellationToken).ConfigureAwait(false) : null;
        var ids = userIds?.Select(id => int.Parse(id, CultureInfo.InvariantCulture)).ToHashSet();
        Func<Timeline, bool> isIncluded = teamId switch
        {
            0 => _ => true,
            > 0 => t => team?.Members.Any(m => m.Includes(t.OwnerId, t.EnvironmentId)) == true,
            _ when ids is { Count: > 0 } => t => ids.Contains(t.OwnerId),
            _ => t => t.OwnerId == userAccessor.User.UserId
        };

        return await timelineReader.GetTimelinesAsync(GetTimelinesQuery.AllUsers(), cancellationToken)
            .Where(t => isIncluded(t) && (timelineTypes is not { Length: > 0 } || timelineTypes.Contains(t.Schema.Type.Name)))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }
}
