using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// One HTML mail, ready to send: each recipient in <see cref="To"/> gets a copy of their own.
/// </summary>
public record Mail(
    MailAddress From,
    IReadOnlyList<MailAddress> To,
    string Subject,
    string HtmlContent,
    IReadOnlyList<Attachment> Attachments);
