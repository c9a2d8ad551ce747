/*
 * Gives the UserActiveStatus integer constants enum names, so each member has the same number as
 * its constant.
 */
namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// A user's <see cref="ServerUser.ActiveStatus"/>.
/// </summary>
public enum ServerUserStatus
{
    Active = UserActiveStatus.Active,
    Inactive = UserActiveStatus.Inactive,
    Forced = UserActiveStatus.Forced,
    Archived = UserActiveStatus.Archived,
    Disabled = UserActiveStatus.Disabled
}
