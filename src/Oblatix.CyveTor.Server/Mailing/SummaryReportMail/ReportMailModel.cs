namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// An email report mail: its subject, the days it covers, lines of text, a table (headers and rows) and a link to the
/// reports on the server.
/// </summary>
public record ReportMailModel(
    string Subject,
    string PeriodText,
    string[] Paragraphs,
    string[] Headers,
    string[][] Rows,
    string ServerUrl) : IMailTemplateViewModel
{
    public const string Template = "ReportMail";

    public string TemplateName => Template;

    public IReadOnlyList<Attachment> Attachments => MailAttachmentHelper.GetTemplateImages();
}
