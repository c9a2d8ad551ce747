/*
 * Converts a server user's integer active status into the enum that MCP tools show.
 */
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Mcp.Tools;

/// <summary>
/// The Forced status is shown as MustChangePassword. Any value other than the five known constants
/// throws ArgumentOutOfRangeException instead of mapping to a default.
/// </summary>
public static class UserStatusModelExtensions
{
    /// <summary>
    /// The status model of a <see cref="ServerUser.ActiveStatus"/> value.
    /// </summary>
    public static UserStatusModel ToUserStatusModel(this int activeStatus) => activeStatus switch
    {
        UserActiveStatus.Active => UserStatusModel.Active,
        UserActiveStatus.Inactive => UserStatusModel.Inactive,
        UserActiveStatus.Forced => UserStatusModel.MustChangePassword,
        UserActiveStatus.Archived => UserStatusModel.Archived,
        UserActiveStatus.Disabled => UserStatusModel.Disabled,
        _ => throw new ArgumentOutOfRangeException(nameof(activeStatus), activeStatus, "Unknown user status.")
    };
}
