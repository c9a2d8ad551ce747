/*
 * Decides whether a timeline's activities can be read by someone holding view access to it.
 */
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Server.Timelines;

public static class TimelineExtensions
{
    public static bool CanGetActivitiesFromTimelineWithViewAccess(this Timeline timeline, IUserAccessor userAccessor)
    {
        // Any one of the three conditions is enough; with no signed-in user the owner test
        // compares against null instead of throwing.
        return timeline.PublicChangeLog != null
               || (timeline.IsTimelinePrivate() && userAccessor.GetUserOrNull()?.UserId == timeline.OwnerId)
               || timeline.Schema.Type.Name == "CyveTor/AutoTags";
    }
}
