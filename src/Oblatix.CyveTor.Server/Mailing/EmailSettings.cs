using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// How the server sends mail over SMTP: its sender address, the SMTP server and its sign-in, and the
/// <see cref="Recipients"/> of a test mail. The SMTP server is <see cref="EmailHostName"/>; no host name means no
/// SMTP mailing. <see cref="SmtpProviderId"/> is the predefined SMTP provider chosen in the settings page (0: none).
/// </summary>
public record EmailSettings(
    MailAddress? MailAddress,
    string? EmailHostName,
    int? EmailPort,
    bool EmailSslEnabled,
    string? EmailUsername,
    string? EmailPassword,
    int SmtpProviderId,
    string[] Recipients);
