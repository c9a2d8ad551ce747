using Oblatix.CyveTor.Server.Mailing.Settings;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings under <c>emailReporting</c>: the email reports (<c>reports</c>) and what each has sent
/// (<c>stateReports</c>). A state is stored with its send times also as local times of the server's time zone, the
/// form earlier versions kept.
/// </summary>
public static class EmailReportingSettingsExtensions
{
    private const string ReportsKey = "emailReporting.reports";
    private const string StateReportsKey = "emailReporting.stateReports";

    public static EmailReportSettings[] GetEmailReportingReports(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetArray<EmailReportSettings>(ReportsKey);

    public static void SetEmailReportingReports(this IGlobalAppSettingsWriter writer, EmailReportSettings[] reports) => writer.Update(ReportsKey, reports);

    public static EmailReportStateSettings[] GetEmailReportingStateReports(this IGlobalAppSettingsSnapshot snapshot, TimeZoneInfo timeZone) =>
        snapshot.GetArray<EmailReportStateWithLegacySettings>(StateReportsKey).Select(state => state.ToSettings(timeZone)).ToArray();

    public static void SetEmailReportingStateReports(this IGlobalAppSettingsWriter writer, IEnumerable<EmailReportStateSettings> states,
        TimeZoneInfo timeZone) =>
        writer.Update(StateReportsKey, states.Select(state => EmailReportStateWithLegacySettings.Create(state, timeZone)).ToArray());
}
