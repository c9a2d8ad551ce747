using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave.LeaveSummary;

/// <summary>
/// A user in the leave summary.
/// </summary>
public record LeaveUserModel(int UserId, string DisplayName)
{
    public static LeaveUserModel Create(ServerUser user) => new(user.UserId, user.DisplayName);
}
