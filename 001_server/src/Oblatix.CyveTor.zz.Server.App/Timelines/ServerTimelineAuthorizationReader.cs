/*
 * Decides which timelines the current request may see, tag or change. Read-style checks follow the
 * same order. A token that grants the operation outright allows access, and the Nothing token
 * denies it. Otherwise the current user's own timelines are allowed. Any other timeline is allowed
 * only when one of the team members returned by TeamMembersChecker for that operation includes its
 * owner and environment. Write access uses only the token and ownership, with no team lookup.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Timelines;

public class ServerTimelineAuthorizationReader(
  IAuthorizationTokenAccessor authorizationTokenAccessor,
  IUserAccessor userAccessor,
  TeamMembersChecker teamMembersChecker
) : ITimelineAuthorizationReader
{
  public async Task<Timeline[]> GetAuthorizedTimelinesAsync(Timeline[] timelines, Operation operation, CancellationToken cancellationToken)
  {
    // An empty input is returned before the token is read at all.
    if (0 == timelines.Length ||
        authorizationTokenAccessor.Token.IsAuthorized(operation))
    {
      return timelines;
    }

    if (authorizationTokenAccessor.Token == AuthorizationToken.Nothing)
    {
      return [];
    }

    ServerUser user = userAccessor.User;

    // When the user owns every timeline, the team lookup is skipped entirely.
    if (timelines.All(t => t.OwnerId == user.UserId))
    {
      return timelines;
    }

    // The team members are fetched once and reused for every timeline in the filter below.
    TeamMember[] otherTeamMembersUserIsAuthorized = await teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false);

    return timelines.Where(timeline =>
    {
      if (timeline.OwnerId == user.UserId)
      {
        return true;
      }

      if (!otherTeamMembersUserIsAuthorized.Any())
      {
        return false;
      }

      // Matching needs both the owner id and the environment id. The same owner in a different
      // environment does not match.
      return otherTeamMembersUserIsAuthorized.Any(tm => tm.Includes(timeline.OwnerId, timeline.EnvironmentId));
    }).ToArray();
  }

  public async Task<bool> HasAccessToTimelineAsync(Timeline timeline, TimelineAccessType accessType, CancellationToken cancellationToken)
  {
    return await HasAccessToTimelineAsync(timeline.OwnerId, timeline.EnvironmentId, accessType, cancellationToken).ConfigureAwait(false);
  }

  private async Task<bool> HasAccessToTimelineAsync(int ownerId, string environmentId, TimelineAccessType accessType, CancellationToken cancellationToken)
  {
    switch (accessType)
    {
      // Download access is checked as the ViewElsewhere operation.
      case TimelineAccessType.Download:
        return await IsAuthorizedForTimelineAsync(Operation.ViewElsewhere, ownerId, environmentId, cancellationToken).ConfigureAwait(false);

      case TimelineAccessType.Tag:
        return await IsAuthorizedForTimelineAsync(Operation.Tag, ownerId, environmentId, cancellationToken).ConfigureAwait(false);

      // Modify and Edit do not consult team membership, unlike Download and Tag.
      case TimelineAccessType.Modify:
      case TimelineAccessType.Edit:
        return HasWriteAccessToTimeline(ownerId);

      default:
        // Any enum value not listed above throws instead of denying access.
        throw new ArgumentOutOfRangeException(nameof(accessType), "Invalid access type: " + accessType);
    }
  }

  public bool HasWriteAccessToTimeline(int ownerId)
  {
    if (authorizationTokenAccessor.Token.IsAuthorized(Operation.EditElsewhere))
    {
      return true;
    }

    if (authorizationTokenAccessor.Token == AuthorizationToken.Nothing)
    {
      return false;
    }
    
    // The check compares only the owner id; the timeline's environment is not considered here.
    return userAccessor.User.UserId == ownerId;
  }

  private async Task<bool> IsAuthorizedForTimelineAsync(
    Operation operation,
    int ownerId,
    string environmentId,
    CancellationToken cancellationToken
  )
  {
    if (authorizationTokenAccessor.Token.IsAuthorized(operation))
    {
      return true;
    }

    if (authorizationTokenAccessor.Token == AuthorizationToken.Nothing)
    {
      return false;
    }

    ServerUser user = userAccessor.User;
    if (user.UserId == ownerId)
    {
      return true;
    }

    TeamMember[] otherTeamMembersUserIsAuthorized = await teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(operation, cancellationToken).ConfigureAwait(false);
    
    return otherTeamMembersUserIsAuthorized.Any(tm => tm.Includes(ownerId, environmentId));
  }
}
