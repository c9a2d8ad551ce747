/*
 * Lists the groups of one directory domain as name, SID and domain models sorted by name. The
 * handler runs the same availability and ManageTeams checks as the domains request, then pulls
 * groups from the directory API through a lazy iterator that the sort and ToArray drive.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.Administration)]
public record GetActiveDirectoryGroupsRequest(string DomainName) : IRequest<GetActiveDirectoryGroupsResponse>;

public record GetActiveDirectoryGroupsResponse(ActiveDirectoryGroupModel[] Groups);

/// <summary>
/// DomainName is filled from the request, not read from the group itself.
/// </summary>
public record ActiveDirectoryGroupModel(string Name, string Sid, string DomainName);

public class GetActiveDirectoryGroupsRequestHandler(
    IActiveDirectoryApi activeDirectoryApi,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    ActiveDirectoryTeamAvailability activeDirectoryTeamAvailability)
    : IRequestHandler<GetActiveDirectoryGroupsRequest, GetActiveDirectoryGroupsResponse>
{
    public Task<GetActiveDirectoryGroupsResponse> Handle(GetActiveDirectoryGroupsRequest request, CancellationToken cancellationToken)
    {
        activeDirectoryTeamAvailability.AssertAvailable(nameof(GetActiveDirectoryGroupsRequest));
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageTeams);

        var domain = new ActiveDirectoryDomain(request.DomainName);

        // The sort and ToArray enumerate the lazy GetGroups sequence, so the directory call
        // happens only here, after both checks have run.
        var groups = GetGroups(domain)
            .OrderBy(g => g.Name)
            .ToArray();

        return Task.FromResult(new GetActiveDirectoryGroupsResponse(groups));
    }

    /// <summary>
    /// As an iterator, this body does not run until the caller enumerates the result, and it runs
    /// again on each enumeration.
    /// </summary>
    private IEnumerable<ActiveDirectoryGroupModel> GetGroups(ActiveDirectoryDomain domain)
    {
        var groups = activeDirectoryApi.GetGroups(domain.Name);

        foreach (var group in groups)
        {
            // Every model carries the requested domain name, so all groups in one response share
            // the same DomainName.
            var model = new ActiveDirectoryGroupModel(group.Name, group.Sid, domain.Name);
            yield return model;
        }
    }
}
