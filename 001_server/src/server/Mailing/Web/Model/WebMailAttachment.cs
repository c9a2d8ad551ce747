/*
 * One attachment: Content holds the base64 file bytes, Disposition is "inline" or "attachment".
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailAttachment
{
	public string? ContentId { get; set; }
	public string? Content { get; set; }
	public string? Type { get; set; }
	public string? FileName { get; set; }
	public string? Disposition { get; set; }
}
