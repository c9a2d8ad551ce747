using Oblatix.CyveTor.Server.Mailing;

namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

/// <summary>
/// The view model of a timesheet mail: its subject, its content and its attachments (the layout images and the
/// timesheet file).
/// </summary>
public record TimesheetReportMail(string Subject, TimesheetReportMailTemplateViewModel Content, IReadOnlyList<Attachment> Attachments) : IMailTemplateViewModel
{
    public const string Template = "TimesheetReportMail";

    public string TemplateName => Template;
}
