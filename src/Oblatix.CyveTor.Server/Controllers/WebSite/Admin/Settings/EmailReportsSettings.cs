using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;

/// <summary>
/// The email report settings as the settings pages read them: whether mails can be sent (always in the cloud, which
/// has its own mail service; elsewhere where mailing is set up) and the email reports.
/// </summary>
public class EmailReportsSettings(IGlobalAppSettingsSnapshot snapshot, bool isCloud)
{
    public bool MailingEnabled { get; } = isCloud || snapshot.GetMailingEnabled();

    public EmailReportSettings[] MailReports { get; } = snapshot.GetEmailReportingReports();
}
