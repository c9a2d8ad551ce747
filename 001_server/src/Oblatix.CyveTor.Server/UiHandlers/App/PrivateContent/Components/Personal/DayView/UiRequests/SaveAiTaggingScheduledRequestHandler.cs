/*
 * Turns scheduled AI tagging on or off for one user by storing a scheduling start date in that
 * user's settings scope: today's local date when enabling, null when disabling. The global
 * snapshot gates the whole operation. The tag-editing helper resolves which user is changed, and
 * the settings updater writes and commits the value.
 */
using Oblatix.CyveTor.Server.Ai.Tagging.Scheduled;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ai.Tagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class SaveAiTaggingScheduledRequestHandler : IRequestHandler<SaveAiTaggingScheduledRequest, Unit>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;
    private readonly TimeProvider _timeProvider;

    public SaveAiTaggingScheduledRequestHandler(GlobalAppSettings globalAppSettings, ServerTagEditingUserHelper tagEditingUserHelper, TimeProvider timeProvider)
    {
        _globalAppSettings = globalAppSettings;
        _tagEditingUserHelper = tagEditingUserHelper;
        _timeProvider = timeProvider;
    }

    public async Task<Unit> Handle(SaveAiTaggingScheduledRequest request, CancellationToken cancellationToken)
    {
        var general = _globalAppSettings.GetSnapshot().GetAiTaggingSettings();
        // When AI tagging is globally disabled, the request fails with a validation error before
        // any user lookup or settings write.
        if (!general.Enabled)
        {
            throw new OperationValidationException("AI tagging is disabled", "AiTagging/Disabled");
        }

        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);
        using var updater = await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The day-start shift used to compute today is read through the same user-scoped updater,
        // not through the global snapshot.
        updater.SetAiTaggingSchedulingStartDate(request.Enabled ? _timeProvider.GetLocalToday(updater.GetDayStartShift()) : null);

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
