using System.Security;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.ServerTagging.DayView;

/// <summary>
/// Tells whose tags the current user may edit besides their own: everyone's with the right to edit elsewhere,
/// otherwise those of the team members they may edit for. The users are cached until the cache is invalidated.
/// </summary>
public class ServerTagEditingUserHelper(
    IUserAccessor userAccessor,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IUserDatabase userDatabase,
    TeamMembersChecker teamMembersChecker) : ICacheThings
{
    private ServerUser[]? _users;

    /// <summary>
    /// The other users, not archived or deleted, whose tags the current user may edit, by name.
    /// </summary>
    public async Task<ServerUser[]> GetUsersForTagEditingAsync(CancellationToken cancellationToken)
    {
        if (_users != null)
        {
            return _users;
        }

        ServerUser[] users;
        if (authorizationTokenAccessor.Token.IsAuthorized(Operation.EditElsewhere))
        {
            users = await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var memberIds = (await teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.EditElsewhere, cancellationToken).ConfigureAwait(false))
                .Select(m => m.UserId).Distinct().ToArray();
            users = memberIds.Length == 0 ? [] : await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(memberIds) with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        }

        var currentUserId = userAccessor.User.UserId;
        return _users = users.Where(u => u.UserId != currentUserId && !u.Deleted).OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// The user whose tags are to be edited: the current user where <paramref name="userId"/> is null or theirs,
    /// else that user where the current user may edit their tags (else a <see cref="SecurityException"/>).
    /// </summary>
    public async Task<ServerUser> GetUserForTagEditingAsync(int? userId, CancellationToken cancellationToken)
    {
        if (userId == null || userId == userAccessor.User.UserId)
        {
            return userAccessor.User;
        }

        return (await GetUsersForTagEditingAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(u => u.UserId == userId)
            ?? throw new SecurityException($"Not allowed to edit the tags of user {userId}.");
    }

    public void InvalidateCache() => _users = null;
}
