using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

/// <summary>
/// A team as the get teams tool shows and filters it; <see cref="Members"/> holds the members whose users were read.
/// </summary>
public record TeamModel(int Id, string Name, string? ExternalSourceName, UserModel[] Members)
{
    public static TeamModel Create(Team team, IReadOnlyDictionary<int, UserModel> userById) => new(
        team.TeamId,
        team.Name,
        team.Source?.SourceName,
        team.Members
            .Select(member => member.UserId)
            .Distinct()
            .Where(userById.ContainsKey)
            .Select(userId => userById[userId])
            .ToArray());
}
