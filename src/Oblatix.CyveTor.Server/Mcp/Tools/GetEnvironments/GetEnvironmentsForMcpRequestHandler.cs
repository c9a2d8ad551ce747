/*
 * Checks the requested fields, then reads the users that the user filter selects. It keeps
 * environments owned by one of those users, or, for an unowned environment, used by one of their
 * timelines. It applies the OData filter, sorts by name and lays the result out as an environments
 * table. An optional users table holds the owners that the rows point to. Any exception is logged
 * and returned as notes instead of tables.
 */
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mcp.Tools.GetEnvironments;
using Oblatix.CyveTor.Shared.Mcp.Tools.UserFilters;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetEnvironments;

/// <summary>
/// Lists the environments that the selected users own or publish timelines from, with their owners.
/// </summary>
public class GetEnvironmentsForMcpRequestHandler(
    ILogger<GetEnvironmentsForMcpRequestHandler> logger,
    McpUserFilterReader userFilterReader,
    TimelineEnvironmentDatabase environmentDatabase,
    ITimelineService timelineService) : IRequestHandler<GetEnvironmentsForMcpRequest, GetEnvironmentsForMcpResponse>
{
    private static readonly string[] ValidFields =
        EnvironmentTable.Columns.Concat(UserTable.Fields.Where(field => field != "user/primaryTeamId")).ToArray();

    public async Task<GetEnvironmentsForMcpResponse> Handle(GetEnvironmentsForMcpRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var fields = McpFieldValidation.Validate(request.Fields, ValidFields);
            var users = await userFilterReader.GetUsersAsync(request.UserFilter, cancellationToken).ConfigureAwait(false);
            // Users are keyed by id for the owner lookups and timeline checks below. A duplicate
            // id would make ToDictionary throw, which ends in notes.
            var userById = users.ToDictionary(user => user.UserId, UserModel.Create);
            // This is the set of environment ids that the selected users' timelines publish from,
            // compared case-insensitively. It decides which unowned environments are listed.
            var usedEnvironmentIds = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(timeline => userById.ContainsKey(timeline.OwnerId))
                .Select(timeline => timeline.EnvironmentId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // An owned environment is kept only if its owner is among the selected users. An
            // unowned one is kept only if a selected user's timeline uses its id, and a null id is
            // looked up as the empty string. The OData filter runs on the built models, so it can
            // test owner fields.
            var environments = (await environmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(environment => environment.OwnerId is { } ownerId
                    ? userById.ContainsKey(ownerId)
                    : usedEnvironmentIds.Contains(environment.Environment.EnvironmentId ?? string.Empty))
                .Select(environment => EnvironmentModel.Create(environment,
                    environment.OwnerId is { } ownerId ? userById.GetValueOrDefault(ownerId) : null))
                .ApplyODataFilter(request.Filter)
                .OrderBy(environment => environment.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // GetRef is called only when user fields were requested and the environment has an
            // owner. Otherwise the row's owner ref is null. Row numbers start at 1.
            var includeUsers = UserTable.ContainsAnyUserFields(fields);
            var userTable = new UserTableBuilder();
            var rows = environments
                .Select((environment, index) => new EnvironmentTableRow(index + 1, environment,
                    includeUsers && environment.Owner != null ? userTable.GetRef(environment.Owner) : null))
                .ToArray();
            // The ownerRef column is appended after the requested environment columns, and only
            // when user fields were asked for.
            var columns = EnvironmentTable.Columns.Where(fields.Contains).Concat(includeUsers ? ["ownerRef"] : []).ToArray();

            return new GetEnvironmentsForMcpResponse(
                Environments: McpTableFactory.Create(rows, columns, EnvironmentTable.FieldSelectors),
                Users: includeUsers
                    ? McpTableFactory.CreateIfNotEmpty(userTable.Rows, UserTable.GetFields(fields).ToArray(), UserTable.FieldSelectors)
                    : null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting environments");
            // Any exception is returned as the notes of a response without tables.
            return new GetEnvironmentsForMcpResponse(Notes: ex.Message);
        }
    }
}
