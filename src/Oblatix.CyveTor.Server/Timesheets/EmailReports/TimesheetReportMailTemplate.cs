using System.Net;
using Oblatix.CyveTor.Server.Mailing;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// The body of a timesheet mail: its title and text; the timesheet itself is attached.
/// </summary>
public class TimesheetReportMailTemplate : IMailTemplate
{
    public string TemplateName => TimesheetReportMail.Template;

    public string RenderBody(IMailTemplateViewModel model)
    {
        var content = ((TimesheetReportMail)model).Content;
        return $"""
            <h2 style="font-size:16px">{WebUtility.HtmlEncode(content.Title)}</h2>
            <p>{WebUtility.HtmlEncode(content.BodyText)}</p>
            """;
    }
}
