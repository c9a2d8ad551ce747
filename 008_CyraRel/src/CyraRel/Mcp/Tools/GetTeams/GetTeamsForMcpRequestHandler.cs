/*
 * Answers a request for teams as MCP tables, limited to what the caller's authorization token
 * allows. Handle validates the requested fields and loads the visible teams. It loads member users
 * only when user columns or a member filter need them. It then builds models, filters and sorts
 * them by id, and feeds them to a row builder whose team and user rows become one or two tables.
 * Any exception along the way becomes an error response instead of propagating.
 */
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetTeams;

public class GetTeamsForMcpRequestHandler :
   IRequestHandler<GetTeamsForMcpRequest, GetTeamsForMcpResponse>
{
   private readonly ILogger<GetTeamsForMcpRequestHandler> _logger;
   private readonly TeamDatabase _teamDatabase;
   private readonly IUserDatabase _userDatabase;
   private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

   public GetTeamsForMcpRequestHandler(
      ILogger<GetTeamsForMcpRequestHandler> logger,
      TeamDatabase teamDatabase,
      IUserDatabase userDatabase,
      IAuthorizationTokenAccessor authorizationTokenAccessor)
   {
      _logger = logger;
      _teamDatabase = teamDatabase;
      _userDatabase = userDatabase;
      _authorizationTokenAccessor = authorizationTokenAccessor;
   }

   public async Task<GetTeamsForMcpResponse> Handle(
      GetTeamsForMcpRequest request,
      CancellationToken cancellationToken = default)
   {
      try
      {
         // Runs first, so a bad field name fails before any database work; its ArgumentException
         // is caught below and returned as the error text.
         ValidateFields(request.Fields);

         IReadOnlySet<string> fields = request.Fields.ToHashSet(StringComparer.OrdinalIgnoreCase);
         bool includeUsers = UserTable.ContainsAnyUserFields(fields);
         // A filter such as one containing "members/..." needs member user data inside each
         // TeamModel even when no user columns were asked for, so users are loaded in that case
         // too.
         bool filterReferencesMembers = request.Filter != null &&
                                        request.Filter.Contains("members/", StringComparison.OrdinalIgnoreCase);

         Team[] visibleTeams = await GetVisibleTeamsAsync(cancellationToken).ConfigureAwait(false);

         // With no user columns and no member filter, an empty lookup is passed and no user query
         // is made.
         Dictionary<int, UserModel> userById = includeUsers || filterReferencesMembers
            ? await GetReferencedUsersAsync(visibleTeams, cancellationToken).ConfigureAwait(false)
            : [];

         // The filter is applied to the built models, after user lookup, and sorting by Id gives a
         // stable row order.
         TeamModel[] teams = visibleTeams
            .Select(a => TeamModel.Create(a, userById))
            .ApplyODataFilter(request.Filter)
            .OrderBy(a => a.Id)
            .ToArray();

         // includeUsers tells the builder whether to collect user rows alongside team rows.
         TeamTableRowBuilder builder = new TeamTableRowBuilder(includeUsers);
         foreach (TeamModel team in teams)
         {
            builder.Add(team);
         }

         McpTableModel teamsTable =
            McpTableFactory.Create(
               builder.Teams,
               TeamsTable.GetFields(fields).ToArray(),
               TeamsTable.FieldSelectors);

         // Without user fields the response carries no users table at all.
         McpTableModel? usersTable = includeUsers
            ? McpTableFactory.CreateIfNotEmpty(
               builder.Users,
               UserTable.GetFields(fields).ToArray(),
               UserTable.FieldSelectors)
            : null;

         return GetTeamsForMcpResponse.Success(teamsTable, usersTable);
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "Error getting teams");
         return GetTeamsForMcpResponse.Error(ex.Message);
      }
   }

   /// <summary>
   /// All teams are always fetched, then narrowed in memory: a global BrowseTeams grant returns
   /// them all, otherwise only teams whose ids the token grants for BrowseTeams.
   /// </summary>
   private async Task<Team[]> GetVisibleTeamsAsync(CancellationToken cancellationToken)
   {
      AuthorizationToken authorizationToken = _authorizationTokenAccessor.Token;
      Team[] allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

      if (authorizationToken.IsAuthorized(Operation.BrowseTeams))
      {
         return allTeams;
      }

      IReadOnlySet<int> teamIds = authorizationToken.GetAuthorizedTeamIds(Operation.BrowseTeams);
      // No granted team ids means nothing is visible, so the filtering pass is skipped.
      if (teamIds.Count == 0)
      {
         return [];
      }

      return allTeams.Where(a => teamIds.Contains(a.TeamId)).ToArray();
   }

   private async Task<Dictionary<int, UserModel>> GetReferencedUsersAsync(
      IEnumerable<Team> teams,
      CancellationToken cancellationToken)
   {
      // The HashSet removes duplicates, so a user who is in several teams is looked up once.
      HashSet<int> memberUserIds = teams.SelectMany(a => a.Members)
         .Select(a => a.UserId)
         .ToHashSet();

      // Teams with no members skip the user query entirely.
      if (memberUserIds.Count == 0)
      {
         return [];
      }

      UserDatabaseQuery query = UserDatabaseQuery.All.WithUserIds(memberUserIds.ToArray());
      ServerUser[] users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
      return users.ToDictionary(a => a.UserId, UserModel.Create);
   }

   /// <summary>
   /// Lists every unknown field in one message. For example, ["name", "bogus"] gives "Invalid
   /// fields: bogus. Valid fields are: ..." followed by the full list.
   /// </summary>
   private static void ValidateFields(string[] fields)
   {
      string[] invalidFields = fields
         .Where(a => !GetTeamsRequestFields.All.Contains(a))
         .ToArray();

      if (invalidFields.Any())
      {
         throw new ArgumentException(
            $"Invalid fields: {string.Join(", ", invalidFields)}. " +
            $"Valid fields are: {string.Join(", ", GetTeamsRequestFields.All)}",
            nameof(fields));
      }
   }
}
