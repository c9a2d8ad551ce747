namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

/// <summary>
/// An email report as the email reports page shows and edits it (the fields of <see cref="SaveEmailReportRequest"/>),
/// with the names of its team and user.
/// </summary>
public record EmailReportModel(
    string Id,
    EmailReportRecipientTypeModel? Type,
    int? TeamId,
    string? TeamName,
    int? UserId,
    string? UserName,
    string[] Recipients,
    int[] RecipientIds,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    EmailReportTypeModel EmailReportType,
    int OvertimeThreshold);
