/*
 * Carries the title and body text of a timesheet report email.
 */
namespace Oblatix.CyveTor.Server.Timesheets.EmailReports;

public record TimesheetReportMailTemplateViewModel(string Title, string BodyText);
