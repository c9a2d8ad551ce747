/*
 * Checks a user for tag editing by awaiting the helper's lookup and throwing its result away, so
 * the call either completes or passes on whatever that lookup raises.
 */
using Oblatix.CyveTor.Shared.ServerTagging.DayView;

namespace Oblatix.CyveTor.Server.ServerTagging.DayView;

public class ServerTagEditingUserIdValidator(ServerTagEditingUserHelper tagEditingUserHelper) : ITagEditingUserIdValidator
{
  public async Task AssertUserForTagEditingAsync(int? userId, CancellationToken cancellationToken)
  {
    await tagEditingUserHelper.GetUserForTagEditingAsync(userId, cancellationToken).ConfigureAwait(false);
  }
}
