/*
 * Sends a mail over SMTP through one SmtpClient, as a separate message for each recipient, so each
 * message's To holds only that address. Settings come from the current snapshot unless the caller
 * passes them. Failures are collected. Sending stops at the first failure when throwOnFirstError
 * is set, or when the failure shows the server cannot be used. One MailSendException then carries
 * every failure and the addresses that did get the mail. Cancellation is not caught and propagates
 * as it is.
 */
using System.Net;
using System.Net.Mail;
using System.Text;
using Oblatix.CyveTor.Shared.AppSettings;
using SmtpAttachment = System.Net.Mail.Attachment;

namespace Oblatix.CyveTor.Server.Mailing.Smtp;

/// <summary>
/// Sends mails over SMTP (System.Net.Mail), by default with the server's <see cref="EmailSettings"/>: one message
/// per recipient, stopping at the first failure where asked to, or where the SMTP server cannot be used at all.
/// </summary>
public class SmtpMailSender(GlobalAppSettings appSettings) : IMailSender
{
    public Task SendAsync(Mail mail, bool throwOnFirstError, CancellationToken cancellationToken) =>
        SendAsync(mail, throwOnFirstError, appSettings.GetSnapshot().GetEmailSettings(), cancellationToken);

    public async Task SendAsync(Mail mail, bool throwOnFirstError, EmailSettings settings, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(settings.EmailHostName))
        {
            throw new InvalidOperationException("SMTP server not set.");
        }

        // With no port set, the client uses 587 when SSL is on and 25 when it is off. Credentials
        // are set only when a username is given.
        using var client = new SmtpClient(settings.EmailHostName, settings.EmailPort ?? (settings.EmailSslEnabled ? 587 : 25))
        {
            EnableSsl = settings.EmailSslEnabled,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Credentials = string.IsNullOrEmpty(settings.EmailUsername)
                ? null
                : new NetworkCredential(settings.EmailUsername, settings.EmailPassword)
        };

        var exceptions = new List<Exception>();
        var successfullySentTo = new List<MailAddress>();
        var connectionFailed = false;
        foreach (var recipient in mail.To)
        {
            try
            {
                // Each recipient gets a freshly built message, disposed after sending. Its
                // attachments are opened from their files again each time.
                using var message = CreateMessage(mail, recipient);
                await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
                successfullySentTo.Add(recipient);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                exceptions.Add(ex);
                // This flag is overwritten on every failure. A connection failure always breaks
                // the loop, so when it is true, it belongs to the failure that stopped sending.
                connectionFailed = IsConnectionFailure(ex);
                if (throwOnFirstError || connectionFailed)
                {
                    break;
                }
            }
        }

        // Nothing is thrown when every recipient succeeded or when mail.To is empty.
        if (exceptions.Count > 0)
        {
            throw new MailSendException(exceptions, successfullySentTo, connectionFailed);
        }
    }

    private static MailMessage CreateMessage(Mail mail, MailAddress recipient)
    {
        var message = new MailMessage
        {
            From = mail.From,
            Subject = mail.Subject,
            SubjectEncoding = Encoding.UTF8,
            Body = mail.HtmlContent,
            BodyEncoding = Encoding.UTF8,
            IsBodyHtml = true
        };
        message.To.Add(recipient);
        foreach (var attachment in mail.Attachments)
        {
            // The attachment is opened from its file path here. A missing file throws inside the
            // per-recipient try and counts as that recipient's failure.
            var smtpAttachment = new SmtpAttachment(attachment.FileName, attachment.ContentType)
            {
                Name = attachment.Name ?? Path.GetFileName(attachment.FileName),
                ContentId = attachment.ContentId
            };
            smtpAttachment.ContentDisposition!.Inline = attachment.IsInline;
            message.Attachments.Add(smtpAttachment);
        }

        return message;
    }

    /// <summary>
    /// Whether the SMTP server could not be reached, or refuses this client or its sign-in (535), so that every
    /// further mail would fail the same way.
    /// </summary>
    private static bool IsConnectionFailure(Exception ex) =>
        ex is SmtpException smtpException and not SmtpFailedRecipientException &&
        smtpException.StatusCode is SmtpStatusCode.GeneralFailure or SmtpStatusCode.ServiceNotAvailable
            or SmtpStatusCode.ClientNotPermitted or SmtpStatusCode.MustIssueStartTlsFirst or (SmtpStatusCode)535;
}
