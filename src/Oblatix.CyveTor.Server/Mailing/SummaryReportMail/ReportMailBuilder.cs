/*
 * Builds report mail models for one period from timesheet entries. BuildAsync reads one settings
 * snapshot and the translation, derives the reported range and the period before it, chooses users
 * through GetUsersAsync and reads their entries once for both periods. It then branches on the
 * report type: required presence violations, overtime violations, or otherwise the summary. Sum is
 * the per-user total that the summary uses for both periods.
 */
using System.Globalization;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.Mailing.RequiredPresenceViolationsMail;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timesheets;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail;

/// <summary>
/// Makes the mail of an email report for a period from the users' tagged time: a summary (each user's time against
/// the period before, the top three, who has no time), the days users arrived later or left earlier than the required
/// presence, or the days users worked more than the overtime threshold. A personal report covers its recipient, a team
/// report the team's members, any other report every active user. Null where there is nothing to send: no users, or
/// no violations.
/// </summary>
public class ReportMailBuilder(
    GlobalAppSettings globalAppSettings,
    TimesheetEntryReader entryReader,
    IUserDatabase userDatabase,
    TeamDatabase teamDatabase,
    TranslationCache translationCache,
    MailUrlBuilder mailUrlBuilder)
{
    /// <summary>
    /// A personal recipient id wins over the team id, both for choosing users and for the entry
    /// sources. forceCurrentPeriod reports the period that holds currentDate instead of the last
    /// whole one.
    /// </summary>
    public async Task<ReportMailModel?> BuildAsync(DateOnly currentDate, EmailReportSettings emailReportSettings, int? personalReportRecipientId,
        MailReportPeriod period, bool forceCurrentPeriod, CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        // Example: weekly, weeks starting Monday, currentDate a Wednesday. The start is the Monday
        // two days before. Unforced, the range runs from the Monday a week earlier up to that
        // Monday, end excluded, and previous is the week before that.
        var range = MailReportPeriods.GetRange(period, currentDate, forceCurrentPeriod, snapshot.GetGeneralFirstDayOfWeek());
        var previous = MailReportPeriods.GetPrevious(period, range);
        var users = await GetUsersAsync(emailReportSettings.TeamId, personalReportRecipientId, cancellationToken).ConfigureAwait(false);
        if (users.Length == 0)
        {
            return null;
        }

        // Entries are filtered to the chosen user ids below, so only those users' entries are
        // counted, whichever sources are passed here.
        TimesheetDataSource[] sources = personalReportRecipientId is { } recipientId ? [new(null, recipientId)]
            : emailReportSettings.TeamId is { } teamId ? [new(teamId, null)] : [];
        var userIds = users.Select(u => u.UserId).ToHashSet();
        // Reading starts at previous.Start so that the summary can compare each user with the
        // period before without a second read.
        var entries = (await entryReader.ReadAsync(sources, previous.Start, range.End, snapshot.GetDayStartShift(), cancellationToken).ConfigureAwait(false))
            .Where(e => userIds.Contains(e.UserId))
            .ToArray();

        var dateFormat = snapshot.GetDisplayDateFormat() ?? "yyyy-MM-dd";
        string FormatDate(DateOnly date) => date.ToString(dateFormat, CultureInfo.InvariantCulture);
        string FormatTime(TimeSpan time) => ServerExportHelper.GetTimespanString(time, snapshot.GetDisplayStatisticsTimeSpanFormat(), snapshot.GetDisplayDecimalSeparator());
        // A translation that comes back equal to its key counts as missing, and the English text
        // is used instead.
        string T(string key, string english) => translation.Translate(key) is var text && text != key ? text : english;

        // Range ends are exclusive, so the last shown day is one before the end. A daily range
        // shows a single date instead of "start – last".
        var last = range.End.AddDays(-1);
        var periodText = range.Start == last ? FormatDate(range.Start) : $"{FormatDate(range.Start)} – {FormatDate(last)}";
        // Only the reported period feeds the violation reports and the summary's time and day
        // counts. Earlier entries feed only the "Period before" column.
        var current = entries.Where(e => e.Day >= range.Start).ToArray();
        var serverUrl = mailUrlBuilder.GetServerUrl();
        var reportType = EmailReportTypeFormatter.ParseMailReportType(emailReportSettings.MailReportType);

        if (reportType == EmailReportType.RequiredPresenceViolations)
        {
            var presence = snapshot.GetWorkTimeRequiredPresence();
            // Per user and day, the earliest start is compared with the required start time and
            // the latest end with the required end time. A column gets a time only when presence
            // was violated there. Days without either violation are dropped. With required
            // presence disabled there are no rows, and so no mail.
            var violations = presence.Enabled
                ? current.GroupBy(e => (e.Day, e.UserId))
                    .Select(g => (g.Key.Day, Model: new DailyRequiredPresenceViolationsUserModel(
                        g.First().User,
                        g.Min(e => e.Start) is var start && start > g.Key.Day.ToDateTime(presence.StartTimeOfDay) ? start.ToString("HH:mm", CultureInfo.InvariantCulture) : string.Empty,
                        g.Max(e => e.End) is var end && end < g.Key.Day.ToDateTime(presence.EndTimeOfDay) ? end.ToString("HH:mm", CultureInfo.InvariantCulture) : string.Empty)))
                    .Where(v => v.Model.ArriveLate.Length > 0 || v.Model.LeaveEarly.Length > 0)
                    .OrderBy(v => v.Day).ThenBy(v => v.Model.Username, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray()
                : [];
            return violations.Length == 0 ? null : new ReportMailModel(
                T("emailReport.requiredPresenceViolations.subject", "Required presence violations") + ": " + periodText,
                periodText,
                [string.Format(CultureInfo.InvariantCulture, T("emailReport.requiredPresenceViolations.text", "Required presence: {0} – {1}"),
                    presence.StartTimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture), presence.EndTimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture))],
                [T("emailReport.date", "Date"), T("emailReport.user", "User"), T("emailReport.arrivedLate", "Arrived late"), T("emailReport.leftEarly", "Left early")],
                violations.Select(v => new[] { FormatDate(v.Day), v.Model.Username, v.Model.ArriveLate, v.Model.LeaveEarly }).ToArray(),
                serverUrl);
        }

        if (reportType == EmailReportType.OvertimeViolations)
        {
            // The threshold is in hours. Example: threshold 8 and a user with 9.5 hours tagged on
            // one day gives Time 9:30 and Overtime 1:30. The comparison is strict, so exactly 8
            // hours is not listed.
            var threshold = TimeSpan.FromHours(emailReportSettings.OvertimeThreshold);
            var overtime = current.GroupBy(e => (e.Day, e.UserId))
                .Select(g => (g.Key.Day, g.First().User, Time: TimeSpan.FromTicks(g.Sum(e => e.Duration.Ticks))))
                .Where(o => o.Time > threshold)
                .OrderBy(o => o.Day).ThenBy(o => o.User, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            return overtime.Length == 0 ? null : new ReportMailModel(
                T("emailReport.overtimeViolations.subject", "Overtime") + ": " + periodText,
                periodText,
                [string.Format(CultureInfo.InvariantCulture, T("emailReport.overtimeViolations.text", "Days with more than {0} hours"), emailReportSettings.OvertimeThreshold)],
                [T("emailReport.date", "Date"), T("emailReport.user", "User"), T("emailReport.time", "Time"), T("emailReport.overtime", "Overtime")],
                overtime.Select(o => new[] { FormatDate(o.Day), o.User, FormatTime(o.Time), FormatTime(o.Time - threshold) }).ToArray(),
                serverUrl);
        }

        // Every chosen user gets a row, including users without time. Rows are sorted by time
        // descending, then by display name, which also fixes the top-three order.
        var summary = users
            .Select(u => (User: u, Time: Sum(current, u.UserId), Previous: Sum(entries.Where(e => e.Day < range.Start), u.UserId),
                Days: new UserNoOfDays { Name = u.DisplayName, NoOfDays = current.Where(e => e.UserId == u.UserId).Select(e => e.Day).Distinct().Count() }))
            .OrderByDescending(s => s.Time).ThenBy(s => s.User.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Only users with some time can be top achievers. The value keeps whole seconds, so
        // fractions of a second are dropped when it is formatted again.
        var topAchievers = summary.Where(s => s.Time > TimeSpan.Zero).Take(3)
            .Select(s => new TopAchiever { Name = s.User.DisplayName, Value = (long)s.Time.TotalSeconds })
            .ToArray();
        var withoutTime = summary.Where(s => s.Time == TimeSpan.Zero).Select(s => s.User.DisplayName).ToArray();
        var paragraphs = new List<string>
        {
            $"{T("emailReport.summary.total", "Total")}: {FormatTime(TimeSpan.FromTicks(summary.Sum(s => s.Time.Ticks)))}"
        };
        // The "Most time" line would only repeat a single user's row, so it needs at least two
        // users.
        if (topAchievers.Length > 0 && summary.Length > 1)
        {
            paragraphs.Add($"{T("emailReport.summary.top", "Most time")}: {string.Join(", ", topAchievers.Select(a => $"{a.Name} ({FormatTime(TimeSpan.FromSeconds(a.Value ?? 0))})"))}");
        }

        if (withoutTime.Length > 0)
        {
            paragraphs.Add($"{T("emailReport.summary.noTime", "No time")}: {string.Join(", ", withoutTime)}");
        }

        return new ReportMailModel(
            T("emailReport.summary.subject", "Summary report") + ": " + periodText,
            periodText,
            paragraphs.ToArray(),
            [T("emailReport.user", "User"), T("emailReport.time", "Time"), T("emailReport.previousPeriod", "Period before"), string.Empty, T("emailReport.days", "Days")],
            summary.Select(s => new[]
            {
                s.User.DisplayName,
                FormatTime(s.Time),
                FormatTime(s.Previous),
                ((long?)s.Time.Ticks).CompareValues(s.Previous.Ticks) switch
                {
                    ComparisonResult.Bigger => "▲",
                    ComparisonResult.Smaller => "▼",
                    _ => "="
                },
                s.Days.NoOfDays.ToString(CultureInfo.InvariantCulture)
            }).ToArray(),
            serverUrl);
    }

    private async Task<ServerUser[]> GetUsersAsync(int? teamId, int? personalReportRecipientId, CancellationToken cancellationToken)
    {
        // Archived users are left out before any filtering, so a personal report for an archived
        // recipient finds no users and BuildAsync returns null.
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        if (personalReportRecipientId is { } recipientId)
        {
            return users.Where(u => u.UserId == recipientId).ToArray();
        }

        if (teamId is { } id)
        {
            var team = await teamDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
            // A team that cannot be found matches no users, which also makes BuildAsync return
            // null.
            return users.Where(u => team?.Members.Any(m => m.UserId == u.UserId) == true).ToArray();
        }

        return users;
    }

    /// <summary>
    /// An empty sequence, or one with no entries for the user, sums to zero.
    /// </summary>
    private static TimeSpan Sum(IEnumerable<TimesheetEntry> entries, int userId) =>
        TimeSpan.FromTicks(entries.Where(e => e.UserId == userId).Sum(e => e.Duration.Ticks));
}
