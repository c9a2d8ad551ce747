using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

/// <summary>
/// Converts an email report's recipient type between the settings text (camel case, e.g. <c>personal</c>) and the
/// enum. Reports stored without a recipient type (legacy team reports) have none.
/// </summary>
public static class EmailReportRecipientTypeFormatter
{
    public static readonly string PersonalEmailReportRecipientType = FormatEmailReportRecipientType(EmailReportRecipientType.Personal);

    public static string FormatEmailReportRecipientType(EmailReportRecipientType type) => type.ToString().ToCamelCase();

    public static EmailReportRecipientType? ParseEmailReportRecipientType(string? value) =>
        string.IsNullOrEmpty(value) ? null : Enum.Parse<EmailReportRecipientType>(value, ignoreCase: true);
}
