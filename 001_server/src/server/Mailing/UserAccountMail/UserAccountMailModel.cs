/*
 * Feeds the SetPasswordMailMjml template with subject, link, SetPasswordType and translation;
 * Attachments calls MailAttachmentHelper anew on each read.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.UserAccountMail;

public record UserAccountMailModel(
	string Subject,
	string SetPasswordUrl,
	SetPasswordType SetPasswordType,
	Translation Translation) : IMailTemplateViewModel
{
	public string TemplateName => "SetPasswordMailMjml";
	public IReadOnlyList<Attachment> Attachments => MailAttachmentHelper.GetTemplateImages();
}
