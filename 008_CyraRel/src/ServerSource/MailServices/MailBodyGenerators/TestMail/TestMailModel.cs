/*
 * Feeds subject, server URL and translation to the TestMailMjml template; attachments are fetched
 * on every read.
 */
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.TestMail;

public record TestMailModel(
	string Subject,
	string ServerUrl,
	Translation Translation)
	: IMailTemplateViewModel
{
	public string TemplateName => "TestMailMjml";
	public IReadOnlyList<Attachment> Attachments => MailAttachmentHelper.GetTemplateImages();
}
