/*
 * Creates or replaces one email report in the application settings, together with its
 * per-recipient send states. Handle first asserts the server-settings permission, then validates
 * the request, and adds tenant checks when multitenancy is on. It then opens a settings updater,
 * reads the current reports and states, and builds the new report. States whose keys still apply
 * are kept and new keys get blank states. Both lists are written back sorted by id and committed,
 * and the updater is disposed on every path.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public class SaveEmailReportRequestHandler(
    GlobalAppSettings appSettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IMultitenancySettings multitenancySettings,
    IUserAccessor userAccessor,
    TimeProvider timeProvider
) : IRequestHandler<SaveEmailReportRequest, Unit>
{
    public async Task<Unit> Handle(SaveEmailReportRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ChangeServerSettings);

        if (!ValidateMailReportParams(request))
        {
            throw new ArgumentValidationException("Mailing rule validation failed.");
        }

        if (multitenancySettings.Enabled)
        {
            ValidateTenantRecipients(request);
        }

        IGlobalAppSettingsUpdater updater;
        // With multitenancy the default updater is used; otherwise the updater is explicitly for
        // the global scope.
        if (multitenancySettings.Enabled)
        {
            updater = await appSettings.GetUpdaterAsync();
        }
        else
        {
            updater = await appSettings.GetUpdaterForGlobalScopeAsync();
        }
        try
        {
            var reports = updater.GetEmailReportingReports();
            var existingReportsStates = updater.GetEmailReportingStateReports(updater.GetTimeZoneInfoOrLocal());
            
            // A given id that matches no stored report is treated as deleted. The request ends
            // without committing, so an edit never recreates a removed report.
            if (request.MailReportId != null && reports.All(mr => mr.Id != request.MailReportId))
            {
                // mail rule is deleted
                return Unit.Value;
            }

            // A null id means creation, so a fresh GUID string becomes the id; otherwise the
            // stored report with that id is overwritten.
            var reportId = request.MailReportId ?? Guid.NewGuid().ToString();
            
            // Recipients and RecipientIds are de-duplicated, so [a, a, b] becomes [a, b]. The last
            // argument stamps the save time in UTC.
            var emailReport = new EmailReportSettings(
                reportId,
                EmailReportRecipientTypeFormatter.FormatEmailReportRecipientType(
                    EmailReportRecipientTypeFormatter.FromResponseEnum(request.Type)),
                request.TeamId == 0 ? null : request.TeamId, // send null instead of 0
                // use the current user when no user is given or when multitenancy is enabled
                request.UserId == 0 || multitenancySettings.Enabled ? userAccessor.User.UserId : request.UserId,
                request.IsDailySelected,
                request.IsWeeklySelected,
                request.IsMonthlySelected,
                request.IsAnnualSelected,
                request.Recipients.Distinct().ToArray(),
                request.RecipientIds?.Distinct().ToArray(),
                EmailReportTypeFormatter.FormatMailReportType(
                    EmailReportTypeFormatter.FromResponseEnum(request.EmailReportType)),
                request.OvertimeThreshold,
                timeProvider.GetUtcDateTimeNow()
            );
                
            // Only this report's states are indexed by state key, and ToDictionary throws if two
            // of them share a key.
            var existingEmailReportStatesByStateKey = existingReportsStates
                .Where(s => s.Id == emailReport.Id)
                .ToDictionary(s => s.GetStateKey());
            
            // Each key the updated report needs keeps its stored state with its recorded values,
            // and a new key gets a state whose tracking fields are all null. States for keys the
            // report no longer produces are dropped.
            var emailReportStates = emailReport.GetStateKeys().Select(sk =>
                    existingEmailReportStatesByStateKey.TryGetValue(sk, out var s) ? s :
                    new EmailReportStateSettings(
                        sk.Id, sk.PersonalReportRecipientId,
                        null, null,
                        null, null,
                        null, null,
                        null, null
                    )
                )
                .ToArray();

            // Filtering out the old copy before appending means the report is replaced rather than
            // duplicated. Ordering by id gives a stable stored order.
            var newReports = reports
                .Where(r => r.Id != emailReport.Id)
                .Concat([emailReport])
                .OrderBy(r => r.Id)
                .ToArray();
            var newStates = existingReportsStates
                .Where(s => s.Id != emailReport.Id)
                .Concat(emailReportStates)
                .OrderBy(s => s.Id)
                .ToArray();
            updater.SetEmailReportingReports(newReports);
            // States are written with the same time zone they were read with.
            updater.SetEmailReportingStateReports(newStates, updater.GetTimeZoneInfoOrLocal());
            
            await updater.CommitAsync();
            
            return Unit.Value;
        }
        finally
        {
            updater?.Dispose();
        }
    }

    /// <summary>
    /// Returns false when no period is selected, or when Recipients is empty and RecipientIds is an
    /// empty array. It also returns false when OvertimeThreshold is outside 0 to 24, so 24 passes
    /// and 25 fails.
    /// </summary>
    private bool ValidateMailReportParams(SaveEmailReportRequest? request)
    {
        if (request is not null
            && !request.IsDailySelected 
            && !request.IsWeeklySelected 
            && !request.IsMonthlySelected 
            && !request.IsAnnualSelected)
        {
            return false;
        }

        if (request!.Recipients.Length == 0 && request.RecipientIds?.Length == 0)
        {
            return false;
        }

        if (request.OvertimeThreshold < 0 || request.OvertimeThreshold >= 25)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike ValidateMailReportParams, this throws rather than returning false. Personal per-user
    /// reports are refused, and every recipient id must equal the current user's id; a null
    /// RecipientIds passes.
    /// </summary>
    private void ValidateTenantRecipients(SaveEmailReportRequest request)
    {
        if (request.Type == EmailReportRecipientTypeModel.Personal)
        {
            throw new ArgumentValidationException(
                "Summary per user email reports are not available in multitenancy.");
        }

        var tenantUserId = userAccessor.User.UserId;
        if (request.RecipientIds != null && request.RecipientIds.Any(id => id != tenantUserId))
        {
            throw new ArgumentValidationException(
                "Email report recipients must be the tenant's own user.");
        }
    }
}
