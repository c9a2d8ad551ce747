/*
 * Address plus display name, filled from a MailAddress by WebMailMapper.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailEmailAddress
{
	public string? Email { get; set; }
	public string? Name { get; set; }
}
