/*
 * Reduces a server user to its ID and display name for leave responses.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

public record LeaveUser(int UserId,  string DisplayName )
{
    public static LeaveUser Create(ServerUser user)
    {
        return new LeaveUser(user.UserId, user.DisplayName );
    }
}
