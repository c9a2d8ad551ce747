/*
 * Decides which timelines the current caller may see or change by combining the authorization
 * token, the current user's id and team-member grants. Most checks follow the same ladder: a token
 * granting the operation wins, the Nothing token loses, and ownership by the current user wins.
 * Only after those steps are team members looked up and matched by owner id and environment id.
 * Write and tag-apply access skip the team step and rest on the edit-other-user permission or on
 * ownership.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Timelines;

public class ServerTimelineAuthorizationReader : ITimelineAuthorizationReader
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly TeamMembersChecker _teamMembersChecker;

    public ServerTimelineAuthorizationReader(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _teamMembersChecker = teamMembersChecker;
    }

    public async Task<Timeline[]> GetAuthorizedTimelinesAsync(Timeline[] timelines, Operation operation, CancellationToken cancellationToken)
    {
        // An empty array, or a token granting the operation, returns the input array itself,
        // unfiltered.
        if (timelines.Length == 0 || _authorizationTokenAccessor.Token.IsAuthorized(operation))
            return timelines;

        // The Nothing token check comes before any read of the current user.
        if (_authorizationTokenAccessor.Token == AuthorizationToken.Nothing)
            return Array.Empty<Timeline>();

        var user = _userAccessor.User;
        var allTimelinesAreFromCurrentUser = timelines.All(a => a.OwnerId == user.UserId);

        // When every timeline is the user's own, the team lookup is skipped entirely.
        if (allTimelinesAreFromCurrentUser)
            return timelines;
        // Team grants are fetched once for the whole batch. Example: user 5 with a grant covering
        // owner 9 in environment "A" keeps timelines owned by 5 and by 9 in "A", but drops owner
        // 9's timelines in other environments.
        var otherTeamMembersUserIsAuthorized = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false);

        return timelines.Where(a =>
        {
            var timeline = a;

            if (timeline.OwnerId == user.UserId)
                return true;

            if (!otherTeamMembersUserIsAuthorized.Any())
                return false;

            return otherTeamMembersUserIsAuthorized.Any(c => c.Includes(timeline.OwnerId, timeline.EnvironmentId));
        }).ToArray();
    }

    public async Task<bool> HasAccessToTimelineAsync(Timeline timeline, TimelineAccessType accessType, CancellationToken cancellationToken)
    {
        var hasAccess = await HasAccessToTimelineAsync(timeline.OwnerId, timeline.EnvironmentId, accessType, cancellationToken).ConfigureAwait(false);

        return hasAccess;
    }

    private Task<bool> HasAccessToTimelineAsync(int ownerId, string environmentId, TimelineAccessType accessType, CancellationToken cancellationToken)
    {
        // Read maps to the FullRead operation, and any access type not listed throws
        // ArgumentOutOfRangeException.
        switch (accessType)
        {
            case TimelineAccessType.Read:
                return IsAuthorizedForTimelineAsync(Operation.FullRead, ownerId, environmentId, cancellationToken);

            case TimelineAccessType.EditGlobalTag:
                return IsAuthorizedForTimelineAsync(Operation.EditGlobalTag, ownerId, environmentId, cancellationToken);

            // Write and ApplyTag ignore environment and team grants and are answered
            // synchronously.
            case TimelineAccessType.Write:
            case TimelineAccessType.ApplyTag:
                return Task.FromResult(HasWriteAccessToTimeline(ownerId));

            default:
                throw new ArgumentOutOfRangeException(nameof(accessType), $"Invalid access type: {accessType}");
        }
    }

    /// <summary>
    /// A token holding EditOtherUserTimeline gets write access regardless of owner. Otherwise only
    /// the owner gets write access, and the Nothing token gets none.
    /// </summary>
    public bool HasWriteAccessToTimeline(int ownerId)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditOtherUserTimeline))
            return true;

        if (_authorizationTokenAccessor.Token == AuthorizationToken.Nothing)
            return false;

        return _userAccessor.User.UserId == ownerId;
    }

    /// <summary>
    /// Single-timeline form of the batch filter above, with the same order of checks and team
    /// grants fetched on each call.
    /// </summary>
    private async Task<bool> IsAuthorizedForTimelineAsync(Operation operation, int ownerId, string environmentId, CancellationToken cancellationToken)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(operation))
            return true;

        if (_authorizationTokenAccessor.Token == AuthorizationToken.Nothing)
            return false;

        var user = _userAccessor.User;

        if (user.UserId == ownerId)
            return true;

        var otherTeamMembersUserIsAuthorized = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false);

        return otherTeamMembersUserIsAuthorized.Any(a => a.Includes(ownerId, environmentId));
    }
}
