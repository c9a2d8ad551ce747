/*
 * Carries an administrator's request to create or update one email report. It holds the report's
 * target team or user, its recipients, the periods it runs for, the report type and an overtime
 * threshold. The handler validates it and stores it, and returns nothing.
 */
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Server.Mailing.Settings;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

/// <summary>
/// The request is marked for administration UI access, and the handler also asserts the
/// server-settings permission.
/// </summary>
[UiRequest(UiRequestAccess.Administration)]
public record SaveEmailReportRequest(
    string? MailReportId, // null: new email report should be created; otherwise: email report with MailReportId should be updated
    EmailReportRecipientTypeModel? Type,
    int? TeamId,
    int? UserId,
    string[] Recipients,
    int[] RecipientIds,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    EmailReportTypeModel EmailReportType,
    int OvertimeThreshold
) : IRequest<Unit>;
