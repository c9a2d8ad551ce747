/*
 * Turns scheduled automatic tag transfer on or off for one user by writing a scheduling start date
 * into that user's settings scope. The user is resolved through the tag-editing helper. Unlike the
 * AI tagging counterpart, no global enabled check is made.
 */
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ServerTagging.DayView;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.UiHandlers.Shared.Pages.DayView.UiRequests;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public class SaveAutoTagTransferScheduledRequestHandler : IRequestHandler<SaveAutoTagTransferScheduledRequest, Unit>
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ServerTagEditingUserHelper _tagEditingUserHelper;
    private readonly TimeProvider _timeProvider;

    public SaveAutoTagTransferScheduledRequestHandler(GlobalAppSettings globalAppSettings, ServerTagEditingUserHelper tagEditingUserHelper, TimeProvider timeProvider)
    {
        _globalAppSettings = globalAppSettings;
        _tagEditingUserHelper = tagEditingUserHelper;
        _timeProvider = timeProvider;
    }

    public async Task<Unit> Handle(SaveAutoTagTransferScheduledRequest request, CancellationToken cancellationToken)
    {
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken)
            .ConfigureAwait(false);
        // The updater is scoped to the resolved user and is disposed by the using declaration when
        // the handler returns.
        using var updater = await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Enabling stores today's local date under the shift read through the updater, and
        // disabling stores null, clearing the start date.
        updater.SetAutoTagTransferSchedulingStartDate(request.Enabled ? _timeProvider.GetLocalToday(updater.GetDayStartShift()) : null);

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
