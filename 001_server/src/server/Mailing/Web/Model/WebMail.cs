/*
 * Request body that WebMailSender serializes to JSON; one instance is built per batch of at most
 * 500 recipients.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMail
{
	public WebMailEmailAddress? From { get; set; }
	public WebMailEmailAddress? ReplyTo { get; set; }
	public WebMailRecipients[]? Recipients { get; set; }
	public string? Subject { get; set; }
	public WebMailContent[]? Contents { get; set; }
	public WebMailAttachment[]? Attachments { get; set; }
}
