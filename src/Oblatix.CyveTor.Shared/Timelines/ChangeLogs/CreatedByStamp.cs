using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// Who made something: the user's id and name at the time.
/// </summary>
public record CreatedByStamp(int Id, string Name)
{
    public static CreatedByStamp ForUser(ServerUser user) => new(user.UserId, user.DisplayName);
}
