using System.Net;
using System.Net.Mail;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// Makes a mail from a view model: the body of the template the model names (<see cref="IMailTemplate"/>) in the
/// common HTML layout (the logo image where the model's attachments have one, the subject as heading), sent to each
/// distinct recipient with the model's attachments.
/// </summary>
public class MailGenerator(IEnumerable<IMailTemplate> templates)
{
    private readonly Dictionary<string, IMailTemplate> _templates = templates.ToDictionary(t => t.TemplateName);

    public Mail GenerateMailMessages(MailAddress from, IEnumerable<string> recipients, IMailTemplateViewModel model)
    {
        var template = _templates.GetValueOrDefault(model.TemplateName)
            ?? throw new InvalidOperationException($"There is no mail template '{model.TemplateName}'.");
        var to = recipients
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(recipient => new MailAddress(recipient))
            .ToArray();
        return new Mail(from, to, model.Subject, Layout(model, template.RenderBody(model)), model.Attachments);
    }

    private static string Layout(IMailTemplateViewModel model, string body)
    {
        var logo = model.Attachments.Any(a => a.IsInline && a.ContentId == MailAttachmentHelper.LogoContentId)
            ? $"<img src=\"cid:{MailAttachmentHelper.LogoContentId}\" alt=\"CyveTor\" style=\"max-height:40px\"><br>"
            : string.Empty;
        var subject = WebUtility.HtmlEncode(model.Subject);
        return $"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{subject}</title></head>
            <body style="margin:0;padding:24px;background:#f4f5f7;font-family:Arial,Helvetica,sans-serif;font-size:14px;color:#222">
            <div style="max-width:600px;margin:0 auto;padding:24px;background:#fff;border-radius:4px">
            {logo}<h1 style="font-size:20px">{subject}</h1>
            {body}
            </div>
            </body></html>
            """;
    }
}
