/*
 * An administration-only request naming one email report to send, answered with a
 * SendMailReportResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Administration)]
public record SendMailReportRequest(string MailReportId) : IRequest<SendMailReportResponse>;
