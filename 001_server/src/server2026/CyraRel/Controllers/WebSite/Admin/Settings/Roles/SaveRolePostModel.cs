/*
 * Immutable record carrying a role id with selected users, as text and as ids.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Roles;

public record SaveRolePostModel(string RoleId, string SelectedUsers, int[] SelectedUserIds);
