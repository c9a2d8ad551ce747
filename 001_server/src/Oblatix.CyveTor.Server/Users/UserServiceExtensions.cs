/*
 * Gets the allowed operations for one user by sending a one-element batch to the service and
 * unwrapping its only entry; Single throws unless exactly one result comes back.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public static class UserServiceExtensions
{
  public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
    this IUserService userService,
    ServerUser user,
    int currentUserId,
    CancellationToken cancellationToken = default)
  {
    var result = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken)
      .ConfigureAwait(false);

    return result.Single().Value;
  }
}
