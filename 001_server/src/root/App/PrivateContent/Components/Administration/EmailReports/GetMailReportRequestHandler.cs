/*
 * Returns one email report model, picked by its id, to the administration UI. After the same
 * permission check as the settings handler, it builds models for every configured report and
 * selects the one whose Id matches the request. The response carries null when no report matches.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Administration)]
public record GetMailReportRequest(string MailReportId) : IRequest<GetMailReportResponse>;

public record GetMailReportResponse(EmailReportModel EmailReport);

public class GetMailReportRequestHandler : IRequestHandler<GetMailReportRequest, GetMailReportResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly EmailReportModelFactory _emailReportModelFactory;
    private readonly RuntimeContext _runtimeContext;

    public GetMailReportRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        EmailReportModelFactory emailReportModelFactory,
        RuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _emailReportModelFactory = emailReportModelFactory;
        _runtimeContext = runtimeContext;
    }

    public async Task<GetMailReportResponse> Handle(GetMailReportRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EmailReports_SetMailingSettings);

        // This mirrors the settings handler's snapshot and factory call, so a report loaded here
        // matches how it appears in the full list.
        var emailSettings = new EmailReportsSettings(_appSettings.GetSnapshot(), _runtimeContext.IsCloud);
        var models = await _emailReportModelFactory.CreateModelsAsync(emailSettings.MailReports, cancellationToken);
        // The match uses ordinal, case-sensitive string equality. If the id is not in the list,
        // for example "abc" against reports "a1" and "b2", SingleOrDefault returns null and the
        // response holds null. Two reports with the same id make it throw
        // InvalidOperationException.
        var emailReport = models.SingleOrDefault(r => r.Id == request.MailReportId);

        return new GetMailReportResponse(emailReport);
    }
}
