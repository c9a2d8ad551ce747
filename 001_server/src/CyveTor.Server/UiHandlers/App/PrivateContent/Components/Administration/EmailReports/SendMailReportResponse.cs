/*
 * The reply to SendMailReportRequest, carrying a single AlreadySending flag.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public record SendMailReportResponse(bool AlreadySending);
