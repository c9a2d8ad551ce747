/*
 * Returns the names of all domains known to the directory API, sorted, after confirming that
 * directory-backed teams are available and that the caller may manage teams. Both checks run
 * before the directory is queried.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

public record GetActiveDirectoryDomainsResponse(string[] Domains);

public class GetActiveDirectoryDomainsRequestHandler(
    IActiveDirectoryApi activeDirectoryApi,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    ActiveDirectoryTeamAvailability activeDirectoryTeamAvailability)
    : IRequestHandler<GetActiveDirectoryDomainsRequest, GetActiveDirectoryDomainsResponse>
{
    public Task<GetActiveDirectoryDomainsResponse> Handle(GetActiveDirectoryDomainsRequest request, CancellationToken cancellationToken)
    {
        activeDirectoryTeamAvailability.AssertAvailable(nameof(GetActiveDirectoryDomainsRequest));
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageTeams);

        // Order() sorts with the default string comparer, so reported domains "b.local" and
        // "a.local" come back as ["a.local", "b.local"]; ToArray runs the query here, inside the
        // handler.
        var domains = activeDirectoryApi.GetDomains()
            .Select(d => d.Name)
            .Order()
            .ToArray();

        // All work is synchronous, so the array is wrapped in an already completed task.
        return Task.FromResult(new GetActiveDirectoryDomainsResponse(domains));
    }
}
