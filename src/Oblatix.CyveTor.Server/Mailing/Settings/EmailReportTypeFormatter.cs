using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

/// <summary>
/// Converts an email report's type between the settings text (camel case, e.g.
/// <c>requiredPresenceViolations</c>) and the enum. Reports stored without a type (legacy reports) are summary reports.
/// </summary>
public static class EmailReportTypeFormatter
{
    public static string FormatMailReportType(EmailReportType type) => type.ToString().ToCamelCase();

    public static EmailReportType ParseMailReportType(string? value) =>
        string.IsNullOrEmpty(value) ? EmailReportType.Summary : Enum.Parse<EmailReportType>(value, ignoreCase: true);
}
