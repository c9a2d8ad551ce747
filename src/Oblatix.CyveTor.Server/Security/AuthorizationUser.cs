using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// What authorization needs to know of a user.
/// </summary>
public record AuthorizationUser(int UserId, bool IsArchived)
{
    public static AuthorizationUser Create(ServerUser user) => new(user.UserId, user.ActiveStatus == UserActiveStatus.Archived);
}
