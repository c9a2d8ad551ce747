/*
 * Declares sending a mail, with a flag to throw on first error.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public interface IMailSender
{
    Task SendAsync(Mail mail, bool throwOnFirstError, CancellationToken cancellationToken);
}
