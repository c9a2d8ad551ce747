/*
 * Answers the users query for MCP. It checks the requested field names, loads the users the
 * current user may see, keeps those the user filter matches and sorts them by user id. It then
 * applies the caller's OData filter and builds a table with only the requested columns. Any
 * exception, a rejected field name included, is logged and returned as an error response rather
 * than thrown.
 */
using Oblatix.CyveTor.Server.Users.Filtering;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mcp.Tools;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Mcp.Tools.GetUsers;

public record GetUsersForMcpRequest(
    string[] Fields,
    string? Filter = null,
    UserFilter? UserFilter = null
)
    : IRequest<GetUsersForMcpResponse>;

public class GetUsersForMcpRequestHandler(
    ILogger<GetUsersForMcpRequestHandler> logger,
    VisibleUsersChecker visibleUsersChecker,
    IUserAccessor userAccessor
) : IRequestHandler<GetUsersForMcpRequest, GetUsersForMcpResponse>
{
    private readonly ILogger<GetUsersForMcpRequestHandler> _logger = logger;
    private readonly VisibleUsersChecker _visibleUsersChecker = visibleUsersChecker;
    private readonly IUserAccessor _userAccessor = userAccessor;

    public async Task<GetUsersForMcpResponse> Handle(GetUsersForMcpRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Runs before any lookup, so a bad field name fails fast, and its ArgumentException
            // lands in the catch below.
            ValidateFields(request.Fields);
            // The set ignores case, so "Email" and "email" collapse into one column request.
            var fields = request.Fields
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var visibleUsers = await _visibleUsersChecker
                .GetAllUsersVisibleToCurrentUserAsync(cancellationToken)
                .ConfigureAwait(false);

            var matchesUser = UserFilterPredicate.Build(request.UserFilter, _userAccessor);
            // The OData filter runs after projection to UserModel, so filter expressions work on
            // UserModel values, not on the raw visible-user entries.
            var users = visibleUsers
                .Where((u) => matchesUser(u.UserId))
                .OrderBy((u) => u.UserId)
                .Select(UserModel.Create)
                .ApplyODataFilter(request.Filter)
                .ToArray();

            var usersTable = McpTableFactory.Create(
                users,
                UsersTable.GetFields(fields).ToArray(),
                UsersTable.FieldSelectors
            );
            return GetUsersForMcpResponse.Success(usersTable);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting users");
            return GetUsersForMcpResponse.Error(ex.Message);
        }
    }

    private static void ValidateFields(string[] fields)
    {
        // Example: ["id", "Email", "foo"] yields ["foo"], because the lookup set ignores case, and
        // the message lists foo followed by every valid name.
        var invalidFields = fields
            .Where((f) => !GetUsersRequestFields.All.Contains(f))
            .ToArray();

        if (invalidFields.Any())
        {
            throw new ArgumentException(
                $"Invalid fields: {string.Join(", ", invalidFields)}. " +
                $"Valid fields are: {string.Join(", ", GetUsersRequestFields.All)}",
                nameof(fields)
            );
        }
    }
}
