/*
 * Exposes the server tag-editing user check as an ITagEditingUserIdValidator by delegating to
 * ServerTagEditingUserHelper.
 */
using Oblatix.CyveTor.Shared.ServerTagging.DayView;

namespace Oblatix.CyveTor.Server.Timelines;

public class ServerTagEditingUserIdValidator : ITagEditingUserIdValidator
{
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;

    public ServerTagEditingUserIdValidator(ServerTagEditingUserHelper tagEditingUserHelper)
    {
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    public async Task AssertUserForTagEditingAsync(int? userId, CancellationToken cancellationToken)
    {
        // The user the helper returns is discarded, so callers see only completion or whatever
        // exception the helper raises.
        await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, cancellationToken).ConfigureAwait(false);
    }
}
