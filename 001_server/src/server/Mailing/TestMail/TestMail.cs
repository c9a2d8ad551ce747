/*
 * Sends a test email whose subject comes from the translation, or a fixed English text when that
 * key is missing. The sender address and recipients come from the supplied settings, and the mail
 * goes out through the SMTP sender using those same settings.
 */
using Oblatix.CyveTor.Server.Mailing.Smtp;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.TestMail;

public class TestMail(
	TranslationCache translationCache,
	MailUrlBuilder mailUrlBuilder,
	SmtpMailSender mailSender,
	MailGenerator mailGenerator)
{
	public async Task SendAsync(EmailSettings settings, CancellationToken cancellationToken)
	{
		var translation = await translationCache.GetTranslationAsync(returnEnglishWhenUnknown: false, cancellationToken).ConfigureAwait(false);
		var model = new TestMailModel(
			Subject: translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject") ?? "CyveTor Server test email",
			ServerUrl: mailUrlBuilder.GetServerUrl(),
			Translation: translation);

		var mail = mailGenerator.GenerateMailMessages(settings.MailAddress, settings.Recipients, model);

		await mailSender.SendAsync(mail, throwOnFirstError: true, settings, cancellationToken).ConfigureAwait(false);
	}
}
