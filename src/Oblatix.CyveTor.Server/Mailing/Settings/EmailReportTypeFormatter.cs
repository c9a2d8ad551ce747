using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

/// <summary>
/// Converts an email report's type between the settings text (camel case, e.g.
/// <c>requiredPresenceViolations</c>), the enum and the UI model. Reports stored without a type (legacy reports) are
/// summary reports.
/// </summary>
public static class EmailReportTypeFormatter
{
    public static string FormatMailReportType(EmailReportType type) => type.ToString().ToCamelCase();

    public static EmailReportType ParseMailReportType(string? value) =>
        string.IsNullOrEmpty(value) ? EmailReportType.Summary : Enum.Parse<EmailReportType>(value, ignoreCase: true);

    public static EmailReportType FromResponseEnum(EmailReportTypeModel model) => Enum.Parse<EmailReportType>(model.ToString());

    public static EmailReportTypeModel ToResponseEnum(EmailReportType type) => Enum.Parse<EmailReportTypeModel>(type.ToString());
}
