/*
 * Body part: a MIME type, here text/html, and its text.
 */
namespace Oblatix.CyveTor.Server.Mailing.Web.Model;

public class WebMailContent
{
	public string? Type { get; set; }
	public string? Value { get; set; }
}
