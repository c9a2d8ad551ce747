/*
 * Stored per-team email report schedule: which weekly, monthly and annual reports are selected,
 * recipients, start time and each report's last send time.
 */
namespace Oblatix.CyveTor.Server.Mailing.EmailReport;

public record LegacyEmailReportWithStateDocument(
    string Id,
    int TeamId,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    string Recipients,
    TimeSpan StartTime,
    DateTime WeeklyLastSend,
    DateTime MonthlyLastSend,
    DateTime AnnualLastSend
);
