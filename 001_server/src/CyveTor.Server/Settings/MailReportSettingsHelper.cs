/*
 * Converts email report settings into the server's EmailReport model, parsing recipient type and
 * report type through formatters. It also splits a legacy combined report-with-state document into
 * a settings record and a send-state record that share the report id.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.Helpers;

#pragma warning disable CS0612

namespace Oblatix.CyveTor.Server.Settings;

public static class MailReportSettingsHelper
{
  public static EmailReport? ToServerMailReportSettings(EmailReportSettings? report)
  {
    // Null input yields null.
    if (report is null)
    {
      return null;
    }

    return new EmailReport(
      Id: report.Id,
      RecipientType: EmailReportRecipientTypeFormatter.ParseEmailReportRecipientType(report.RecipientType),
      TeamId: report.TeamId,
      UserId: report.UserId,
      IsDailySelected: report.IsDailySelected,
      IsWeeklySelected: report.IsWeeklySelected,
      IsMonthlySelected: report.IsMonthlySelected,
      IsYearlySelected: report.IsYearlySelected,
      Recipients: report.Recipients,
      RecipientIds: report.RecipientIds,
      MailReportType: EmailReportTypeFormatter.ParseMailReportType(report.MailReportType),
      OvertimeThreshold: report.OvertimeThreshold);
  }

  public static (EmailReportSettings Settings, EmailReportStateWithLegacySettings State) ToSaveFormat(LegacyEmailReportWithStateDocument reportWithState)
  {
    // Only the id, team id and weekly, monthly and annual flags are copied; the remaining
    // arguments are fixed defaults. Recipients are split per line with StringSplitOptions.None, so
    // blank lines become empty entries.
    var settings = new EmailReportSettings(
      reportWithState.Id,
      null,
      reportWithState.TeamId,
      null,
      false,
      reportWithState.IsWeeklySelected,
      reportWithState.IsMonthlySelected,
      reportWithState.IsAnnualSelected,
      reportWithState.Recipients.SplitIntoLines(StringSplitOptions.None),
      [],
      null,
      0,
      null);
      
    // The legacy annual send time becomes the yearly last-sent value.
    var state = new EmailReportStateWithLegacySettings(
      reportWithState.Id,
      WeeklyLastSent: reportWithState.WeeklyLastSend,
      MonthlyLastSent: reportWithState.MonthlyLastSend,
      YearlyLastSent: reportWithState.AnnualLastSend);

    return (settings, state);
  }
}
