/*
 * Serves the administration UI's request for the email-report mailing settings. The handler first
 * checks the caller's permission. It then loads the user and team picker data, builds
 * EmailReportsSettings from a snapshot of the global app settings and the cloud flag, and turns
 * the configured reports into models through EmailReportModelFactory. The response bundles the
 * mailing-enabled flag, the report models and the picker data, so one call fills the whole
 * settings page.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Runtime;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Administration)]
public record GetMailingSettingsRequest : IRequest<GetMailingSettingsResponse>;

/// <summary>
/// UserPickerData is returned with the settings so the client can resolve the users and teams shown
/// for each report without a second request.
/// </summary>
public record GetMailingSettingsResponse(
    bool               MailingEnabled,
    EmailReportModel[] MailReports,
    UserPickerModel    UserPickerData);

public class GetMailingSettingsRequestHandler : IRequestHandler<GetMailingSettingsRequest, GetMailingSettingsResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly UserPickerUsersAndTeamsProvider _userPickerUsersAndTeamsProvider;
    private readonly EmailReportModelFactory _emailReportModelFactory;
    private readonly RuntimeContext _runtimeContext;

    public GetMailingSettingsRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        UserPickerUsersAndTeamsProvider userPickerUsersAndTeamsProvider,
        EmailReportModelFactory emailReportModelFactory,
        RuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userPickerUsersAndTeamsProvider = userPickerUsersAndTeamsProvider;
        _emailReportModelFactory = emailReportModelFactory;
        _runtimeContext = runtimeContext;
    }

    public async Task<GetMailingSettingsResponse> Handle(GetMailingSettingsRequest request, CancellationToken cancellationToken)
    {
        // The check runs before any data is read, so a caller without the set-mailing-settings
        // permission gets nothing back, not even the picker data; even this read-only request
        // needs that permission.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EmailReports_SetMailingSettings);

        var userPickerModel = await _userPickerUsersAndTeamsProvider.Get(cancellationToken).ConfigureAwait(false);
        // Taking a single snapshot means MailingEnabled and MailReports both come from the same
        // settings state.
        var emailSettings = new EmailReportsSettings(_appSettings.GetSnapshot(), _runtimeContext.IsCloud);
        var mailingEnabled = emailSettings.MailingEnabled;
        // The models are built from the same EmailReportsSettings instance as the flag on the line
        // above, so the list and the flag cannot disagree.
        var models = await _emailReportModelFactory.CreateModelsAsync(emailSettings.MailReports, cancellationToken);

        return new GetMailingSettingsResponse(
            mailingEnabled,
            models,
            userPickerModel);
    }
}
