/*
 * Returns the current AI tagging settings to the administration UI. It requires the
 * view-system-settings permission and reads from a settings snapshot rather than an updater. The
 * stored review settings are mapped to the UI review-mode model.
 */
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.Tagging;

public record GetAiTaggingSettingsResponse(
    bool Enabled,
    AiTagReviewModeModel ReviewMode,
    int AutoAcceptAfterDays);

public class GetAiTaggingSettingsRequestHandler : IRequestHandler<GetAiTaggingSettingsRequest, GetAiTaggingSettingsResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public GetAiTaggingSettingsRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public Task<GetAiTaggingSettingsResponse> Handle(
        GetAiTaggingSettingsRequest request,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewSystemSettings);
        // Nothing here is awaited, so the result is returned as an already completed task.
        var snapshot = _appSettings.GetSnapshot();
        var aiTagging = snapshot.GetAiTaggingSettings();
        // A missing auto-accept period is reported as 3 days, which lies inside the 1–7 range that
        // SaveAiTaggingSettings accepts.
        var response = new GetAiTaggingSettingsResponse(
            aiTagging.Enabled,
            aiTagging.Review.ToModel(),
            aiTagging.Review.AutoAcceptAfterDays ?? 3);
        return Task.FromResult(response);
    }
}
