/*
 * Lists the teams a new account can be assigned to on the add-user screen. The list keeps only
 * teams without a Source, as id and name pairs sorted by name. It is guarded by the same
 * user-editing and core UI read checks as the other add-user requests.
 */
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

[UiRequest(UiRequestAccess.Administration)]
public record GetAddUserTeamsRequest : IRequest<GetAddUserTeamsResponse>;

public record GetAddUserTeamsResponse(TeamModel[] Teams);

public class GetAddUserTeamsRequestHandler : IRequestHandler<GetAddUserTeamsRequest, GetAddUserTeamsResponse>
{
  private readonly IUserService _userService;
  private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
  private readonly TeamDatabase _teamDatabase;

  public GetAddUserTeamsRequestHandler(IUserService userService, IAuthorizationTokenAccessor authorizationTokenAccessor, TeamDatabase teamDatabase)
  {
    _userService = userService;
    _authorizationTokenAccessor = authorizationTokenAccessor;
    _teamDatabase = teamDatabase;
  }

  public async Task<GetAddUserTeamsResponse> Handle(GetAddUserTeamsRequest request, CancellationToken cancellationToken)
  {
    if (!_userService.CanEditUsers)
      throw new SecurityException("User is not authorized to edit users.");
    _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CoreUiRead);

    // All teams are loaded, then filtered in memory. Teams whose Source is set are left out, so
    // only teams with a null Source can be picked. Projection to TeamModel happens before sorting,
    // and OrderBy uses the default string comparer. An empty database yields an empty array.
    var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
      .Where(t => t.Source == null)
      .Select(t => new TeamModel(t.TeamId, t.Name))
      .OrderBy(t => t.Name)
      .ToArray();
    return new GetAddUserTeamsResponse(teams);
  }
}
