using Oblatix.CyveTor.Server.Mailing.Smtp;
using Oblatix.CyveTor.Server.Mailing.Web;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Sends mails through the web mail relay where the settings name one (<c>MailingUrl()</c>), else over SMTP.
/// </summary>
public class MailSender(GlobalAppSettings appSettings, SmtpMailSender smtpMailSender, WebMailSender webMailSender) : IMailSender
{
    public Task SendAsync(Mail mail, bool throwOnFirstError, CancellationToken cancellationToken) =>
        appSettings.GetSnapshot().MailingUrl() is null
            ? smtpMailSender.SendAsync(mail, throwOnFirstError, cancellationToken)
            : webMailSender.SendAsync(mail, throwOnFirstError, cancellationToken);
}
