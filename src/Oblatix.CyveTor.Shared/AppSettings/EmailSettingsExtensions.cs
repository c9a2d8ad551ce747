using System.Net.Mail;
using Oblatix.CyveTor.Server.Mailing;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Reads and writes the mailing settings under <c>email</c>: the sender (<c>email.fromAddress</c>, <c>email.fromName</c>), the
/// SMTP server (<c>email.hostName</c>, <c>email.port</c>, <c>email.sslEnabled</c>, <c>email.username</c>,
/// <c>email.password</c>, <c>email.smtpProviderId</c>), the test mail recipients (<c>email.recipients</c>) and the
/// web mail relay (<c>email.mailingUrl</c>), which is used instead of SMTP where it is set.
/// </summary>
public static class EmailSettingsExtensions
{
    public static EmailSettings GetEmailSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        var fromAddress = snapshot.Get<string?>("email.fromAddress");
        return new EmailSettings(
            string.IsNullOrEmpty(fromAddress) ? null : new MailAddress(fromAddress, snapshot.Get<string?>("email.fromName")),
            NullIfEmpty(snapshot.Get<string?>("email.hostName")),
            snapshot.Get<int?>("email.port"),
            snapshot.Get<bool>("email.sslEnabled"),
            NullIfEmpty(snapshot.Get<string?>("email.username")),
            NullIfEmpty(snapshot.Get<string?>("email.password")),
            snapshot.Get<int>("email.smtpProviderId"),
            snapshot.GetArray<string>("email.recipients"));
    }

    public static void SetEmailSettings(this IGlobalAppSettingsWriter writer, EmailSettings settings)
    {
        writer.Update("email.fromAddress", settings.MailAddress?.Address);
        writer.Update("email.fromName", settings.MailAddress?.DisplayName);
        writer.Update("email.hostName", settings.EmailHostName);
        writer.Update("email.port", settings.EmailPort);
        writer.Update("email.sslEnabled", settings.EmailSslEnabled);
        writer.Update("email.username", settings.EmailUsername);
        writer.Update("email.password", settings.EmailPassword);
        writer.Update("email.smtpProviderId", settings.SmtpProviderId);
        writer.Update("email.recipients", settings.Recipients);
    }

    /// <summary>
    /// The URL of the web mail relay that mails are posted to; null where mail goes over SMTP.
    /// </summary>
    public static string? MailingUrl(this IGlobalAppSettingsSnapshot snapshot) =>
        NullIfEmpty(snapshot.Get<string?>("email.mailingUrl"));

    /// <summary>
    /// The sender address of the server's mails, where mailing is set up (a sender address and either a web mail
    /// relay or an SMTP server); else null.
    /// </summary>
    public static string? GetEmail(this IGlobalAppSettingsSnapshot snapshot)
    {
        var fromAddress = NullIfEmpty(snapshot.Get<string?>("email.fromAddress"));
        var canSend = snapshot.MailingUrl() != null || NullIfEmpty(snapshot.Get<string?>("email.hostName")) != null;
        return canSend ? fromAddress : null;
    }

    public static bool GetMailingEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.GetEmail() != null;

    /// <summary>
    /// The sender of the server's mails; throws where mailing is not set up.
    /// </summary>
    public static MailAddress GetFromMailAddress(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetEmail() is { } fromAddress
            ? new MailAddress(fromAddress, snapshot.Get<string?>("email.fromName"))
            : throw new InvalidOperationException("Mailing is not set up: the sender address or the mail server is missing.");

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
