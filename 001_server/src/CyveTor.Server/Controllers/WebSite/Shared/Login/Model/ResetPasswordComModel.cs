/*
 * Carries a single integer setting, MailingEnabled, for password reset.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public class ResetPasswordHomeModel
{
	public int MailingEnabled { get; set; }
}
