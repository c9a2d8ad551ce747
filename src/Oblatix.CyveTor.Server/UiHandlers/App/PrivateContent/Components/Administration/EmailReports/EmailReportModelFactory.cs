/*
 * Builds the email-reports page models from stored report settings. All teams and users are loaded
 * once per call into id-to-name lookups, and each report takes its team and user names from them.
 * Recipient and report types are parsed and converted to their response enums.
 */
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

/// <summary>
/// Makes the models of the email reports page from the stored email reports, with the names of their teams and users.
/// </summary>
public class EmailReportModelFactory(TeamDatabase teamDatabase, IUserDatabase userDatabase)
{
    public async Task<EmailReportModel[]> CreateModelsAsync(IEnumerable<EmailReportSettings> reports, CancellationToken cancellationToken)
    {
        // ToDictionary throws if two teams, or two users below, share an id.
        var teamNames = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(t => t.TeamId, t => t.Name);
        var userNames = (await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId, u => u.DisplayName);

        // A team or user id with no match gives a null name; null recipient lists become empty
        // arrays.
        return reports
            .Select(r => new EmailReportModel(
                r.Id,
                EmailReportRecipientTypeFormatter.ToResponseEnum(EmailReportRecipientTypeFormatter.ParseEmailReportRecipientType(r.RecipientType)),
                r.TeamId,
                r.TeamId is { } teamId ? teamNames.GetValueOrDefault(teamId) : null,
                r.UserId,
                r.UserId is { } userId ? userNames.GetValueOrDefault(userId) : null,
                r.Recipients ?? [],
                r.RecipientIds ?? [],
                r.IsDailySelected,
                r.IsWeeklySelected,
                r.IsMonthlySelected,
                r.IsYearlySelected,
                EmailReportTypeFormatter.ToResponseEnum(EmailReportTypeFormatter.ParseMailReportType(r.MailReportType)),
                r.OvertimeThreshold))
            .ToArray();
    }
}
