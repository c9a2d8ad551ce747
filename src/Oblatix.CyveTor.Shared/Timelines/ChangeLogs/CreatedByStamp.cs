using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// Who made something: the user's id and name at the time.
/// </summary>
public record CreatedByStamp(int Id, string Name)
{
    public static CreatedByStamp ForUser(ServerUser user) => new(user.UserId, user.DisplayName);

    /// <summary>
    /// The stamp for changes the current user makes to the timeline: null where the user owns it, so that the
    /// change counts as the owner's; otherwise the editing user.
    /// </summary>
    public static CreatedByStamp? FormatForEdit(IUserAccessor userAccessor, Timeline timeline) =>
        userAccessor.User.UserId == timeline.OwnerId ? null : ForUser(userAccessor.User);
}
