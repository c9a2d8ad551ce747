/*
 * Sends account emails that carry a set-password link: activation, invitation and two kinds of
 * password reset. Each public method only picks a subject key, a SetPasswordType and whether a
 * user id is known. All of them then share one path that loads the translation, builds the model
 * and renders the mail from the configured from-address. That path then sends the mail. When a
 * user id is known, the outcome is stored on that user: the failed subject on error, null on
 * success.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Mailing.UserAccountMail;

public class UserAccountMail(
	TranslationCache translationCache,
	MailUrlBuilder mailUrlBuilder,
	GlobalAppSettings globalAppSettings,
	IMailSender mailSender,
	MailGenerator mailGenerator,
	ILogger<UserAccountMail> logger,
	IUserService userService)
{
	public Task SendActivationMailAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken) =>
		SendPasswordSetMailAsync(userId, recipient, lockSecret, "emailMessage.activationMailSubject",
			SetPasswordType.CreatePassword, cancellationToken);

	public Task SendInvitationMailAsync(int userId, string recipient, string invitationSecret, CancellationToken cancellationToken) =>
		SendPasswordSetMailAsync(userId, recipient, invitationSecret, "emailMessage.invitationMailSubject",
			SetPasswordType.Invitation, cancellationToken);

	/// <summary>
	/// Forgotten-password resets pass no user id, so a send failure here is only logged and not
	/// rethrown, and no mail status is stored.
	/// </summary>
	public Task SendPasswordResetMailForForgottenPasswordAsync(string recipient, string passwordResetSecret, CancellationToken cancellationToken) =>
		SendPasswordSetMailAsync(null, recipient, passwordResetSecret, "emailMessage.passwordResetMailSubject",
			SetPasswordType.ResetPassword, cancellationToken);

	public Task SendPasswordResetMailForLockedUserAsync(int userId, string recipient, string lockSecret, CancellationToken cancellationToken) =>
		SendPasswordSetMailAsync(userId, recipient, lockSecret, "emailMessage.passwordResetMailSubject",
			SetPasswordType.ResetPassword, cancellationToken);

	private async Task SendPasswordSetMailAsync(int? userId, string recipient, string secret, string subjectKey,
		SetPasswordType setPasswordType, CancellationToken cancellationToken)
	{
		var translation = await translationCache.GetTranslationAsync(returnEnglishWhenUnknown: false, cancellationToken).ConfigureAwait(false);
		var model = new UserAccountMailModel(
			Subject: translation.Mapper[subjectKey],
			SetPasswordUrl: mailUrlBuilder.GetSetPasswordUrl(secret),
			SetPasswordType: setPasswordType,
			Translation: translation);

		var fromMailAddress = globalAppSettings.GetSnapshot().GetFromMailAddress();
		// The secret reaches the mail through the set-password URL, and the mail has a single
		// recipient.
		var mail = mailGenerator.GenerateMailMessages(fromMailAddress, [recipient], model);

		await SendWithErrorHandlingAsync(userId, mail, cancellationToken).ConfigureAwait(false);
	}

	private async Task SendWithErrorHandlingAsync(int? userId, Mail mail, CancellationToken cancellationToken)
	{
		try
		{
			await mailSender.SendAsync(mail, throwOnFirstError: true, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error sending mail '{Subject}'", mail.Subject);
			if (userId == null)
			{
				return;
			}

			// The failed subject is recorded on the user before rethrowing, so the caller still
			// receives the original exception.
			await TrySetMailErrorAsync(userId.Value, mail.Subject, cancellationToken).ConfigureAwait(false);
			throw;
		}

		if (userId == null)
		{
			return;
		}

		// A successful send clears any earlier mail error by storing null.
		await TrySetMailErrorAsync(userId.Value, null, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Logs and swallows storage errors, so they neither replace the send exception nor turn a
	/// successful send into a failure.
	/// </summary>
	private async Task TrySetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
	{
		try
		{
			await userService.SetMailErrorAsync(userId, mailError, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error recording the mail status of user {UserId}", userId);
		}
	}
}
