/*
 * Mirrors EmailReportType member for member, in the same order and values.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public enum EmailReportTypeModel
{
    Summary,
    RequiredPresenceViolations,
    OvertimeViolations
}
