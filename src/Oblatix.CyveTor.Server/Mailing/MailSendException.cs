using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Sending a mail failed for some or all recipients; <see cref="SuccessfullySentTo"/> got it nevertheless.
/// </summary>
public class MailSendException(
    IEnumerable<Exception> innerExceptions,
    IEnumerable<MailAddress> successfullySentTo,
    bool connectionFailed = false,
    bool captchaRequired = false)
    : AggregateException("Sending the mail failed.", innerExceptions)
{
    public IReadOnlyList<MailAddress> SuccessfullySentTo { get; } = successfullySentTo.ToArray();

    /// <summary>
    /// The mail server could not be reached or refused the connection, so further mails would fail too.
    /// </summary>
    public bool ConnectionFailed { get; } = connectionFailed;

    /// <summary>
    /// The mail service refuses to send before a person has solved a captcha.
    /// </summary>
    public bool CaptchaRequired { get; } = captchaRequired;
}
