using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

/// <summary>
/// A user selected in a team or role editor.
/// </summary>
public record SelectedUserModel(int UserId, string Name, string? Username)
{
    public static SelectedUserModel Create(ServerUser user) => new(user.UserId, user.DisplayName, user.Username);
}
