/*
 * Recipient group; the mapper fills only To, with one address per group.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailRecipients
{
	public WebMailEmailAddress[]? To { get; set; }
	public WebMailEmailAddress[]? Cc { get; set; }
	public WebMailEmailAddress[]? Bcc { get; set; }
}
