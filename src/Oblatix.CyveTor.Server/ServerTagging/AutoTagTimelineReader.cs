using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// Finds a user's (null: the current user's) auto tag timeline, where the current user may access it so.
/// </summary>
public class AutoTagTimelineReader(ITimelineReader timelineReader, IUserAccessor userAccessor)
{
    public async Task<Timeline?> GetAutoTagTimelineAsync(int? userId, TimelineAccessType accessType, CancellationToken cancellationToken)
    {
        var singleInstanceKey = AutoTagTimelineKeyHelper.GetSingleInstanceKey(userId ?? userAccessor.User.UserId);
        return await timelineReader.GetTimelinesAsync(GetTimelinesQuery.User(userId, accessType), cancellationToken)
            .FirstOrDefaultAsync(t => t.SingleInstanceKey == singleInstanceKey, cancellationToken).ConfigureAwait(false);
    }
}
