using System.Globalization;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Teams;

/// <summary>
/// The names of teams as resources (a team's resource id is its team id), for the names of the roles on them.
/// </summary>
[ServiceProvider(ResourceType.Team)]
public class TeamResourceNameProvider(TeamDatabase teamDatabase) : IResourceNameProvider
{
    public async Task<Dictionary<string, string>> GetResourceNamesAsync(IEnumerable<string> resourceIds, CancellationToken cancellationToken)
    {
        var teamIds = resourceIds.ToHashSet();
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Select(t => (Id: t.TeamId.ToString(CultureInfo.InvariantCulture), t.Name))
            .Where(t => teamIds.Contains(t.Id))
            .ToDictionary(t => t.Id, t => t.Name);
    }
}
