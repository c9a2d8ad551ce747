using Oblatix.CyveTor.Server.Mailing.EmailReport;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Mailing.Settings;

/// <summary>
/// Converts an email report's recipient type between the settings text (camel case, e.g. <c>personal</c>), the enum
/// and the UI model. Reports without a recipient type (team reports, legacy reports) have none.
/// </summary>
public static class EmailReportRecipientTypeFormatter
{
    public static readonly string PersonalEmailReportRecipientType = FormatEmailReportRecipientType(EmailReportRecipientType.Personal);

    public static string FormatEmailReportRecipientType(EmailReportRecipientType? type) => type?.ToString().ToCamelCase();

    public static EmailReportRecipientType? ParseEmailReportRecipientType(string? value) =>
        string.IsNullOrEmpty(value) ? null : Enum.Parse<EmailReportRecipientType>(value, ignoreCase: true);

    public static EmailReportRecipientType? FromResponseEnum(EmailReportRecipientTypeModel? model) =>
        model is { } value ? Enum.Parse<EmailReportRecipientType>(value.ToString()) : null;

    public static EmailReportRecipientTypeModel? ToResponseEnum(EmailReportRecipientType? type) =>
        type is { } value ? Enum.Parse<EmailReportRecipientTypeModel>(value.ToString()) : null;
}
