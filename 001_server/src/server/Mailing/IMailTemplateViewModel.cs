/*
 * Declares a mail's subject, template name and read-only attachment list.
 */
namespace Oblatix.CyveTor.Server.Mailing;

public interface IMailTemplateViewModel
{
    string Subject { get; }
    string TemplateName { get; }
    IReadOnlyList<Attachment> Attachments { get; }
}
