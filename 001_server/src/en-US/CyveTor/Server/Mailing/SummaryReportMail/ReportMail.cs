/*
 * Sends summary report mails for each state key with recipients and for each requested period,
 * building a view model, rendering it into a message and passing it to the mail sender. Failed
 * sends are collected along with the addresses that did receive mail, and the loop goes on. A
 * connection failure stops the run at once, and any other collected failures are thrown together
 * at the end.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

public class ReportMail(
    IMailSender mailSender,
    GlobalAppSettings globalAppSettings,
    MailGenerator mailGenerator,
    ReportMailBuilder reportMailBuilder,
    ILogger<ReportMail> logger)
{
    public async Task SendAsync(
        DateOnly currentDate,
        EmailReportSettings emailReportSettings,
        bool forceCurrentPeriod,
        EmailReportRecipientAddresses recipientAddresses,
        CancellationToken cancellationToken,
        params MailReportPeriod[] mailReportPeriods)
    {
        var fromEmail = globalAppSettings.GetSnapshot().GetFromMailAddress();

        List<Exception> errors = [];
        List<MailAddress> sentTo = [];
        try
        {
            foreach (var stateKey in emailReportSettings.GetStateKeys())
            {
                var recipients = emailReportSettings.GetRecipients(
                    stateKey.PersonalReportRecipientId,
                    recipientAddresses).ToArray();
                // State keys whose recipients resolve to nothing are skipped before any view model
                // is built.
                if (recipients.Length == 0)
                    continue;

                foreach (var mailReportPeriod in mailReportPeriods)
                {
                    var viewModel = await reportMailBuilder.BuildAsync(
                        currentDate,
                        emailReportSettings,
                        stateKey.PersonalReportRecipientId,
                        mailReportPeriod,
                        forceCurrentPeriod,
                        cancellationToken).ConfigureAwait(false);
                    // A null view model means there is nothing to send for this period, so no mail
                    // goes out.
                    if (viewModel is null)
                        continue;

                    var mail = mailGenerator.GenerateMailMessages(
                        fromEmail,
                        recipients,
                        viewModel);

                    try
                    {
                        await mailSender.SendAsync(
                            mail,
                            false,
                            cancellationToken).ConfigureAwait(false);
                        // Reached only when the send did not throw, so every To address counts as
                        // delivered.
                        sentTo.AddRange(mail.To);
                    }
                    catch (MailSendException mailEx)
                    {
                        // If the token was cancelled, this failure is not recorded and an
                        // OperationCanceledException is thrown instead.
                        cancellationToken.ThrowIfCancellationRequested();
                        errors.AddRange(mailEx.InnerExceptions);
                        sentTo.AddRange(mailEx.SuccessfullySentTo);
                        if (mailEx.ConnectionFailed)
                        {
                            // A lost connection abandons the remaining sends, and the new
                            // exception carries every error and delivered address gathered so far.
                            throw new MailSendException(errors, sentTo, true);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (errors.Count > 0)
        {
            // Cancellation with no earlier failures is rethrown without logging; otherwise those
            // failures are logged before the cancellation propagates.
            logger.LogError(
                new MailSendException(errors, sentTo, false),
                "Sending email report '{mailReportId}' was canceled after mails had failed",
                emailReportSettings.Id);
            throw;
        }

        // Failures without cancellation or connection loss are reported only after every key and
        // period was tried.
        if (errors.Count > 0)
            throw new MailSendException(errors, sentTo, false);
    }
}
