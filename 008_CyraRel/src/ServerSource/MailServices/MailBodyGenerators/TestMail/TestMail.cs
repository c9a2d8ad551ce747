/*
 * Sends a one-off test message using the email settings passed in rather than stored ones. It
 * loads the current translation and builds a TestMailModel with a translated subject and the
 * server URL. MailGenerator renders the model, and SmtpMailSender sends it to the settings'
 * recipients from the settings' own address.
 */
using Oblatix.CyveTor.Server.Mailing.Smtp;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.TestMail;

public class TestMail
{
	private readonly TranslationCache _translationCache;
	private readonly MailUrlBuilder _mailUrlBuilder;
	private readonly SmtpMailSender _mailSender;
	private readonly MailGenerator _mailGenerator;

	public TestMail(
		TranslationCache translationCache,
		MailUrlBuilder mailUrlBuilder,
		SmtpMailSender mailSender,
		MailGenerator mailGenerator)
	{
		_mailSender = mailSender;
		_mailGenerator = mailGenerator;
		_translationCache = translationCache;
		_mailUrlBuilder = mailUrlBuilder;
	}

	public async Task SendAsync(EmailSettings settings, CancellationToken cancellationToken)
	{
		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
		// If the translation has no entry for the test subject key, the fixed English subject is
		// used instead.
		var mailModel = new TestMailModel(
			Subject: translation.Mapper.GetValueOrDefault("emailMessage.testEmailSubject") ?? "CyveTor Server test email",
			ServerUrl: _mailUrlBuilder.GetServerUrl(),
			Translation: translation);
		Mail mail = _mailGenerator.GenerateMailMessages(settings.MailAddress, settings.Recipients, mailModel);

		await _mailSender.SendAsync(mail, true, settings, cancellationToken).ConfigureAwait(false);
	}
}
