using System.Net;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// The body of an email report: the days it covers, its lines of text, its table and the link to the server.
/// </summary>
public class ReportMailTemplate : IMailTemplate
{
    public string TemplateName => ReportMailModel.Template;

    public string RenderBody(IMailTemplateViewModel model)
    {
        var mail = (ReportMailModel)model;
        var cell = "padding:4px 8px;border-bottom:1px solid #ddd;text-align:left";
        var paragraphs = string.Concat(mail.Paragraphs.Select(p => $"<p>{WebUtility.HtmlEncode(p)}</p>"));
        var table = mail.Rows.Length == 0
            ? string.Empty
            : $"""<table style="border-collapse:collapse;width:100%"><tr>{string.Concat(mail.Headers.Select(h => $"<th style=\"{cell}\">{WebUtility.HtmlEncode(h)}</th>"))}</tr>{string.Concat(mail.Rows.Select(r => "<tr>" + string.Concat(r.Select(v => $"<td style=\"{cell}\">{WebUtility.HtmlEncode(v)}</td>")) + "</tr>"))}</table>""";
        var url = WebUtility.HtmlEncode(mail.ServerUrl);
        return $"""
            <p style="color:#666">{WebUtility.HtmlEncode(mail.PeriodText)}</p>
            {paragraphs}
            {table}
            <p><a href="{url}">{url}</a></p>
            """;
    }
}
