/*
 * Turns a single AI starter message on or off after an administrator check, for system and
 * user-defined messages alike. The Id decides the path: a system Id updates a per-Id enabled flag,
 * while any other Id must match a stored user message whose Enabled value is replaced. Either way
 * the new settings are set on an updater scoped by multitenancy and committed, and the updater is
 * disposed.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;

public class SetAiStarterMessageEnabledRequestHandler(
    GlobalAppSettings appSettings,
    IMultitenancySettings multitenancySettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<SetAiStarterMessageEnabledRequest, Unit>
{
    public async Task<Unit> Handle(SetAiStarterMessageEnabledRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

        var updater = multitenancySettings.Enabled
            ? await appSettings.GetUpdaterAsync(cancellationToken)
            : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var settings = updater.GetAiStarterMessagesSettings();
            // System messages are not in the user list, so their state is kept by Id, the same
            // lookup the list handler reads through IsSystemEnabled.
            if (AiStarterMessages.System.Any(x => x.Id == request.Id))
            {
                settings = settings.WithSystemEnabled(request.Id, request.Enabled);
            }
            else
            {
                // An unknown Id throws here, before anything is set or committed.
                var message = settings.FindUserMessage(request.Id)
                              ?? throw new InvalidOperationException($"Starter message '{request.Id}' not found.");
                // Only Enabled changes; Title and Instructions stay as stored.
                settings = settings.WithUserMessage(message with { Enabled = request.Enabled });
            }

            updater.SetAiStarterMessagesSettings(settings);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }
        finally
        {
            // Disposed whether the commit succeeded or an exception was thrown.
            updater?.Dispose();
        }
    }
}
