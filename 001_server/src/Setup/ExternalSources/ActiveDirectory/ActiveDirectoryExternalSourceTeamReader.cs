/*
 * Turns an Active Directory group into a team: the domain and group SID come from a team source's
 * JSON details, and the members are the known users who hold any of the group's SIDs.
 * ActiveDirectoryTeamSourceDetails parses the JSON, and ActiveDirectoryGroupMembership supplies
 * each user's SIDs.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public class ActiveDirectoryExternalSourceTeamReader : IExternalSourceTeamReader
{
    private readonly IActiveDirectoryApi? _activeDirectoryApi;

    public ActiveDirectoryExternalSourceTeamReader(IActiveDirectoryApi? activeDirectoryApi = null)
    {
        _activeDirectoryApi = activeDirectoryApi;
    }

    public async Task<ExternalSourceTeam?> GetAsync(ReadOnlyJsonObject teamSourceDetails,
        IReadOnlyList<ServerUser> allUsers, CancellationToken cancellationToken)
    {
        // Without a directory API the reader cannot work at all, so it throws here; null is only
        // returned when the lookup finds no group.
        if (_activeDirectoryApi == null)
            throw new InvalidOperationException("Active Directory API is not available.");

        await TaskHelper.ForceYielding().ConfigureAwait(false);
        var details = ActiveDirectoryTeamSourceDetails.Create(teamSourceDetails);
        cancellationToken.ThrowIfCancellationRequested();
        var group = _activeDirectoryApi.GetGroup(details.DomainName, details.GroupSid, true);

        if (group == null) return null;

        var userSids = group
            .Users
            .MustNotBeNull("group\r\n            .Users")
            .Select(user => user.Sid)
            .ToHashSet();

        // A user matches if any one of its SIDs is in the group, so users with no Windows SIDs
        // never match.
        var users = allUsers
            .Where(user => ActiveDirectoryGroupMembership.GetWindowsSids(user).Any(userSids.Contains))
            .Select(user => user.UserId)
            .ToHashSet();

        return new ExternalSourceTeam($"{group.Name} ({details.DomainName})", users);
    }
}
