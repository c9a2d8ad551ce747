/*
 * Sends the account emails that carry a set-password link: activation, invitation and two kinds of
 * password reset. Each public method only picks a subject key and a SetPasswordType, then passes
 * through to SendPasswordSetMailAsync. That method builds the model from the cached translation,
 * takes the sender from the global settings, and sends to a single recipient through
 * SendWithErrorHandlingAsync. When a user id is known, the outcome is stored on that user through
 * IUserService: the subject on failure, null on success.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.Extensions.Logging;
using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing.UserAccountMail;

public class UserAccountMail
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly TranslationCache _translationCache;
	private readonly MailUrlBuilder _mailUrlBuilder;
	private readonly IMailSender _mailSender;
	private readonly MailGenerator _mailGenerator;
	private readonly ILogger<UserAccountMail> _logger;
	private readonly IUserService _userService;

	public UserAccountMail(
		TranslationCache translationCache,
		MailUrlBuilder mailUrlBuilder,
		GlobalAppSettings globalAppSettings,
		IMailSender mailSender,
		MailGenerator mailGenerator,
		ILogger<UserAccountMail> logger,
		IUserService userService)
	{
		_globalAppSettings = globalAppSettings;
		_mailSender = mailSender;
		_mailGenerator = mailGenerator;
		_logger = logger;
		_userService = userService;
		_translationCache = translationCache;
		_mailUrlBuilder = mailUrlBuilder;
	}

	public Task SendActivationMailAsync(
		int userId,
		string recipient,
		string lockSecret,
		CancellationToken cancellationToken)
	{
		return SendPasswordSetMailAsync(userId, recipient, lockSecret, "emailMessage.activationMailSubject", SetPasswordType.CreatePassword, cancellationToken);
	}

	public Task SendInvitationMailAsync(
		int userId,
		string recipient,
		string invitationSecret,
		CancellationToken cancellationToken)
	{
		return SendPasswordSetMailAsync(userId, recipient, invitationSecret, "emailMessage.invitationMailSubject", SetPasswordType.Invitation, cancellationToken);
	}

	/// <summary>
	/// No user id is passed, so a send failure is logged and rethrown but never recorded on any
	/// user.
	/// </summary>
	public Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken)
	{
		return SendPasswordSetMailAsync(null, recipient, passwordResetSecret, "emailMessage.passwordResetMailSubject", SetPasswordType.ResetPassword, cancellationToken);
	}
	
	public Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken)
	{
		return SendPasswordSetMailAsync(userId, recipient, lockSecret, "emailMessage.passwordResetMailSubject", SetPasswordType.ResetPassword, cancellationToken);
	}

	/// <summary>
	/// The secret is used only to build the URL from MailUrlBuilder; unlike the test mail, a
	/// subject key missing from the translation gets no fallback here.
	/// </summary>
	private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subjectKey, SetPasswordType setPasswordType, CancellationToken cancellationToken)
	{
		var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
		var mailModel = new UserAccountMailModel(
			Subject: translation.Mapper[subjectKey],
			SetPasswordUrl: _mailUrlBuilder.GetSetPasswordUrl(secret),
			SetPasswordType: setPasswordType,
			Translation: translation);
		MailAddress fromAddress = _globalAppSettings.GetSnapshot().GetFromMailAddress();
		Mail mail = _mailGenerator.GenerateMailMessages(fromAddress, [recipient], mailModel);

		await SendWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
	}

	private async Task SendWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
	{
		try
		{
			await _mailSender.SendAsync(mail, true, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Error sending mail '{Subject}'", mail.Subject);

			// The failed mail's subject is stored as the user's mail error before the exception is
			// rethrown to the caller.
			if (userId.HasValue)
			{
				await TrySetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
			}

			throw;
		}

		//Clean Mail error field when mail was sent successfully
		if (userId.HasValue)
		{
			// Reached only after a successful send; writing null clears any error left by an
			// earlier failed attempt for this user.
			await TrySetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);

		}
	}

	/// <summary>
	/// Swallows and logs its own failures, so a problem saving the status neither hides the
	/// original send exception nor turns a delivered mail into an error.
	/// </summary>
	private async Task TrySetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
	{
		try
		{
			await _userService.SetMailErrorAsync(userId, mailError, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
            _logger.LogError(exception, "Error recording the mail status of user {UserId}", userId);
        }
	}
}
