/*
 * Starts sending one configured email report right away. Handle checks the AddMailReport
 * permission and looks up the report in a settings snapshot. It then resolves recipients and
 * selected periods and hands the send to LongRunningTaskRunner under a key built from the tenant
 * user, running it through a scoped ReportMail. Progress, success and cancellation reach the user
 * as notifications with translation keys rather than through the response. The response flag is
 * true only when a send under the same key is already running.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Web.ScopedTasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public class SendMailReportRequestHandler : IRequestHandler<SendMailReportRequest, SendMailReportResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TimeProvider _timeProvider;
    private readonly LongRunningTaskRunner _longRunningTaskRunner;
    private readonly IScopedTaskRunner _scopedTaskRunner;

    public SendMailReportRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, ITenantAccessor tenantAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TimeProvider timeProvider, LongRunningTaskRunner longRunningTaskRunner, IScopedTaskRunner scopedTaskRunner)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _tenantAccessor = tenantAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _timeProvider = timeProvider;
        _longRunningTaskRunner = longRunningTaskRunner;
        _scopedTaskRunner = scopedTaskRunner;
    }

    public async Task<SendMailReportResponse> Handle(SendMailReportRequest request, CancellationToken cancellationToken)
    {
        // Authorization is checked first, before settings or the database are read.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AddMailReport);

        var settings = _appSettings.GetSnapshot();
        // SingleOrDefault yields null when no report has the id and throws if two reports share
        // it.
        var mailReport = settings.GetEmailReportingReports().SingleOrDefault(mr => mr.Id == request.MailReportId);
        // The date is fixed here with the configured day-start shift and captured by the
        // background closure, so the report uses the request's date, not the date the task runs.
        var currentDate = _timeProvider.GetLocalToday(settings.GetDayStartShift());

        // An unknown id returns false without starting anything.
        if (mailReport == null)
        {
            return new SendMailReportResponse(false);
        }

        // Recipients and periods are resolved before the background task starts; ToArray
        // materializes the lazy period iterator once instead of re-running it inside the task.
        var recipientAddresses = await _userDatabase.GetRecipientAddressesAsync([mailReport], _multitenancySettings.Enabled, cancellationToken).ConfigureAwait(false);
        var mailReportPeriods = GetReportPeriods(mailReport).ToArray();
        var tenant = _tenantAccessor.Tenant;
        var sendNowKey = SendNowKey(tenant);

        try
        {
            // The call is not awaited, so the handler returns as soon as RunAsync does. The
            // lambda's cancellationToken shadows the request's, so the send follows the runner's
            // cancellation, not the HTTP request's.
            _longRunningTaskRunner.RunAsync(
                sendNowKey,
                CreateInProgressNotification(tenant, sendNowKey),
                async cancellationToken =>
                {
                    await _scopedTaskRunner.ExecuteAsync<Mailing.SummaryReportMail.ReportMail>(async reportMail =>
                    {
                        await reportMail.SendAsync(currentDate, mailReport, true, recipientAddresses, cancellationToken, mailReportPeriods);
                    }, cancellationToken);
                },
                successNotification => successNotification with { ContentTranslationKey = "administration.emailReports.emailSent" },
                canceledContentTranslationKey: "administration.emailReports.sendNowCanceled"
            );
        }
        catch (TaskAlreadyRunningException)
        {
            // A send under the same key is already running, so this request started nothing new.
            return new SendMailReportResponse(true);
        }

        return new SendMailReportResponse(false);
    }

    /// <summary>
    /// A tenant with UserId 7 gives "SendMailReport/7". Requests without a tenant user all share
    /// the key "SendMailReport".
    /// </summary>
    private static string SendNowKey(Tenant tenant) => tenant.UserId is { } userId ? $"SendMailReport/{userId}" : "SendMailReport";

    private CreateNotification CreateInProgressNotification(Tenant tenant, string key)
    {
        var noTenantUser = !tenant.UserId.HasValue;
        // With a tenant user, the notification targets the current user's id, not the tenant's.
        // Without one, userId is null and the noTenantUser flag is set instead.
        var userId = tenant.UserId.HasValue ? _userAccessor.User.UserId : (int?)null;
        return new CreateNotification(userId, noTenantUser, key, NotificationType.InProgress, null, key,
                                      "administration.emailReports.sendNowInProgress",
                                      "administration.emailReports.emailSendError", null);
    }

    /// <summary>
    /// Yields one period for each selected flag, in the order Annual, Monthly, Weekly, Daily. With
    /// none selected the result is empty and SendAsync receives an empty array.
    /// </summary>
    private static IEnumerable<MailReportPeriod> GetReportPeriods(EmailReportSettings mailReport)
    {
        if (mailReport.IsYearlySelected)
            yield return MailReportPeriod.Annual;

        if (mailReport.IsMonthlySelected)
            yield return MailReportPeriod.Monthly;

        if (mailReport.IsWeeklySelected)
            yield return MailReportPeriod.Weekly;

        if (mailReport.IsDailySelected)
            yield return MailReportPeriod.Daily;
    }
}
