/*
 * Creates a team from a directory group and fills it with the group's members. Handle checks
 * availability and the admin operation, then builds a source description from the domain and SID
 * and hands it to CreateExternalTeam. That method finds the reader registered for the source name
 * and lets it resolve the group against all known users. It rejects a team name that is already
 * taken and saves a new team with the resolved members.
 */
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

public class CreateActiveDirectoryTeamRequestHandler : IRequestHandler<CreateActiveDirectoryTeamRequest, Unit>
{
    private readonly IUserDatabase _userDatabase;
    private readonly TeamSourceRegistry _teamSourceRegistry;
    private readonly TeamDatabase _teamDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly ActiveDirectoryTeamAvailability _activeDirectoryTeamAvailability;

    public CreateActiveDirectoryTeamRequestHandler(IUserDatabase userDatabase,
                                                   TeamSourceRegistry teamSourceRegistry,
                                                   TeamDatabase teamDatabase,
                                                   IAuthorizationTokenAccessor authorizationTokenAccessor,
                                                   ActiveDirectoryTeamAvailability activeDirectoryTeamAvailability)
    {
        _userDatabase = userDatabase;
        _teamSourceRegistry = teamSourceRegistry;
        _teamDatabase = teamDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _activeDirectoryTeamAvailability = activeDirectoryTeamAvailability;
    }

    public async Task<Unit> Handle(CreateActiveDirectoryTeamRequest request, CancellationToken cancellationToken)
    {
        // Availability is asserted before authorization, and both run before any directory or
        // database work.
        _activeDirectoryTeamAvailability.AssertAvailable(nameof(CreateActiveDirectoryTeamRequest));

        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Admin);

        var externalSource = ActiveDirectoryTeamSource.CreateExternalGroupSource(request.DomainName,
                                                                                 request.GroupSid);

        await CreateExternalTeam(externalSource, cancellationToken)
            .ConfigureAwait(false);

        return Unit.Value;
    }

    private async Task CreateExternalTeam(CreateExternalTeamSource externalTeamSource, CancellationToken cancellationToken)
    {
        // The reader is looked up by the source's SourceName; with no registered reader, the
        // request ends without creating anything or reporting an error.
        var teamSourceReader = _teamSourceRegistry.GetExternalSourceTeamReader(externalTeamSource.SourceName);

        if (teamSourceReader is null)
        {
            return;
        }

        // All users are loaded and passed to the reader, which picks the group's members from this
        // set.
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken)
                                       .ConfigureAwait(false);

        // The source details arrive as a JSON string; a parse that yields null throws and includes
        // the raw string in the message.
        var sourceDetails = ReadOnlyJsonObject.Parse(externalTeamSource.CreateTeamSourceDetails);
        if (sourceDetails is null)
        {
            throw new InvalidOperationException($"Failed to create external team with values {externalTeamSource.CreateTeamSourceDetails}.");
        }
        var sourceTeam = await teamSourceReader.GetAsync(sourceDetails, users, cancellationToken)
                                               .ConfigureAwait(false);
        // A group the reader cannot resolve ends the request quietly, like a missing reader.
        if (sourceTeam == null)
        {
            return;
        }

        var allTeams = await _teamDatabase.GetAllAsync();
        // Names are compared case-insensitively, so an existing "Admins" blocks a new "admins".
        if (allTeams.Any(t => t.Name.Equals(sourceTeam.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Team with name {sourceTeam.Name} already exists.");
        }

        // The parsed details are stored on the team's source, keeping the link to the directory
        // group.
        var team = Team.CreateNew(sourceTeam.Name,
                                  new TeamSource(externalTeamSource.SourceName,
                                                 sourceDetails));

        // AddMembers returns a team, and the result is assigned back; without the assignment the
        // saved team would have no members.
        team = team.AddMembers(sourceTeam.UserIds.Select(u => new TeamMember(u)));

        await _teamDatabase.SaveAsync(team);
    }
}
