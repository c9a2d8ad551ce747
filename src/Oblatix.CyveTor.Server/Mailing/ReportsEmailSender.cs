/*
 * Sends the email reports that are due, once for each tenant inside that tenant's user context
 * scope when multitenancy is on, or once inside a system scope otherwise, and then the users'
 * scheduled timesheet reports. For each report and each of its selected periods, SendAsync works
 * out the last whole day before today and skips the period if every state key has already reported
 * that day. Otherwise it sends the report and stamps each key's state with that day. The states
 * live in one list that SendAsync changes in place. SendDueReportsAsync compares it with a copy
 * and writes it back to the settings only if it changed, even after a failure.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// The day-end job that sends the email reports that are due: for each report (each tenant's, in multitenancy) and
/// each of its periods, the last whole period where its state has not reported it yet, then the state is stored; and
/// the users' scheduled timesheet email reports. Nothing is sent where mailing is not set up.
/// </summary>
public class ReportsEmailSender(
    GlobalAppSettings appSettings,
    IUserDatabase userDatabase,
    IMultitenancySettings multitenancySettings,
    UserContextFactory userContextFactory,
    IUserContextScopeFactory userContextScopeFactory,
    ReportMail reportMail,
    TimesheetReportEmailSender timesheetReportEmailSender,
    TimeProvider timeProvider,
    ILogger<ReportsEmailSender> logger)
{
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (multitenancySettings.Enabled)
        {
            // Archived users are left out. Each remaining entry gets its own context before the
            // scope opens, so SendDueReportsAsync runs inside that tenant's scope.
            foreach (var tenant in await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false))
            {
                var tenantContext = await userContextFactory.CreateAsync(tenant, cancellationToken).ConfigureAwait(false);
                using (userContextScopeFactory.Create(tenantContext))
                {
                    await SendDueReportsAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        else
        {
            using (userContextScopeFactory.CreateSystem())
            {
                await SendDueReportsAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // This check uses a new snapshot taken after the loop, and the timesheet reports are sent
        // once per run, whether or not multitenancy is on.
        if (appSettings.GetSnapshot().GetMailingEnabled())
        {
            await timesheetReportEmailSender.SendScheduledReportsAsync(timeProvider.GetUtcDateTimeNow(), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task SendDueReportsAsync(CancellationToken cancellationToken)
    {
        var snapshot = appSettings.GetSnapshot();
        var reports = snapshot.GetEmailReportingReports();
        // Returning here when mailing is off or no reports exist skips both the recipient lookup
        // and the settings write.
        if (!snapshot.GetMailingEnabled() || reports.Length == 0)
        {
            return;
        }

        var timeZone = snapshot.GetTimeZoneInfoOrLocal();
        var today = timeProvider.GetLocalToday(snapshot.GetDayStartShift());
        var states = snapshot.GetEmailReportingStateReports(timeZone).ToList();
        var addresses = await userDatabase.GetRecipientAddressesAsync(reports, multitenancySettings.Enabled, cancellationToken).ConfigureAwait(false);
        // This copy is taken before sending, so the finally block can tell whether SendAsync
        // changed any state and commit only then.
        var stored = states.ToArray();
        try
        {
            await SendAsync(reports, states, addresses, today, snapshot.GetGeneralFirstDayOfWeek(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // What was sent is stored even where sending stopped, so that it is not sent again.
            if (!states.SequenceEqual(stored))
            {
                // CancellationToken.None lets the states of mails already sent be stored even when
                // the run is cancelled, so those mails are not sent again on the next run.
                using var updater = await appSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false);
                // SendAsync removes changed states and appends them at the end, so sorting by Id
                // keeps the stored order stable.
                updater.SetEmailReportingStateReports(states.OrderBy(s => s.Id).ToArray(), timeZone);
                await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private async Task SendAsync(EmailReportSettings[] reports, List<EmailReportStateSettings> states, EmailReportRecipientAddresses addresses,
        DateOnly today, DayOfWeek firstDayOfWeek, CancellationToken cancellationToken)
    {
        foreach (var report in reports)
        {
            foreach (var period in report.GetSelectedPeriods())
            {
                // Example: a weekly period, today a Wednesday, weeks starting Monday. GetStart
                // steps back (3 - 1 + 7) % 7 = 2 days to Monday, so lastDay is the Sunday before.
                var lastDay = MailReportPeriods.GetLastCompletedDay(period, today, firstDayOfWeek);
                var stateKeys = report.GetStateKeys().ToArray();
                // A key with no state gives null, and null >= lastDay is false, so one unreported
                // key is enough to send. With no keys at all, All is true and the period is
                // skipped.
                if (stateKeys.All(key => states.FirstOrDefault(s => s.IsMatch(key))?.GetLastReportedDate(period) >= lastDay))
                {
                    continue;
                }

                try
                {
                    // A MailSendException with ConnectionFailed set, like any other exception,
                    // leaves the loop and ends the run. The caller still stores the states so far.
                    // Other send failures are logged, and the period still counts as reported
                    // below, so it is not retried.
                    await reportMail.SendAsync(today, report, false, addresses, cancellationToken, period).ConfigureAwait(false);
                }
                catch (MailSendException e) when (!e.ConnectionFailed)
                {
                    logger.LogError(e, "Email report '{MailReportId}' was not sent to every recipient", report.Id);
                }

                var sentUtcTime = timeProvider.GetUtcDateTimeNow();
                foreach (var key in stateKeys)
                {
                    // A key without a state gets a new one. Remove then Add replaces the old
                    // entry; for a new state, Remove finds nothing.
                    var state = states.FirstOrDefault(s => s.IsMatch(key)) ?? new EmailReportStateSettings(key.Id, key.PersonalReportRecipientId);
                    states.Remove(state);
                    states.Add(state.WithLastReportedDate(period, lastDay, sentUtcTime));
                }
            }
        }
    }
}
