using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Which timelines to read: those of one user (null: the current user) or of all users, for an access type.
/// </summary>
public record GetTimelinesQuery(TimelineAccessType AccessType, TimelineUserFilter UserFilter)
{
    public static GetTimelinesQuery User(int? userId, TimelineAccessType accessType = TimelineAccessType.View) =>
        new(accessType, new TimelineUserFilter(userId, false));

    public static GetTimelinesQuery AllUsers(TimelineAccessType accessType = TimelineAccessType.View) =>
        new(accessType, new TimelineUserFilter(null, true));
}
