/*
 * Declares reading one external team from source details JSON, given the full list of server
 * users.
 */
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public interface IExternalSourceTeamReader
{
    Task<ExternalSourceTeam> GetAsync(ReadOnlyJsonObject teamSourceDetails, IReadOnlyList<ServerUser> allUsers, CancellationToken cancellationToken);
}
