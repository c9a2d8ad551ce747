using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ServerTagging;

/// <summary>
/// Finds a user's (null: the current user's) auto tag timeline, where the current user may access it so: the one the
/// server keeps for the user, else one a tracker published.
/// </summary>
public class AutoTagTimelineReader(ITimelineReader timelineReader, IUserAccessor userAccessor)
{
    public async Task<Timeline?> GetAutoTagTimelineAsync(int? userId, TimelineAccessType accessType, CancellationToken cancellationToken)
    {
        var singleInstanceKey = AutoTagTimelineKeyHelper.GetSingleInstanceKey(userId ?? userAccessor.User.UserId);
        var autoTagTimelines = await timelineReader.GetTimelinesAsync(GetTimelinesQuery.User(userId, accessType), cancellationToken)
            .Where(t => t.Schema.Type.Name == ChangeLogSchemas.AutoTag.Type.Name && t.PublicChangeLog != null)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return autoTagTimelines.FirstOrDefault(t => t.SingleInstanceKey == singleInstanceKey) ?? autoTagTimelines.FirstOrDefault();
    }
}
