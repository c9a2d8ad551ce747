/*
 * Holds the display name and username of the user setting a password.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class SetPasswordUser
{
	public string? Name { get; set; }
	public string? Username { get; set; }
}
