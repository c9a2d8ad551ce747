/*
 * Deletes a user-defined AI starter message by id. It first checks that the caller may manage
 * settings, then refuses any id that belongs to a built-in system message. Only after those checks
 * does it open a settings updater: tenant-scoped when multitenancy is enabled, global otherwise.
 * It replaces the stored starter-message settings with a copy that lacks the id, then commits.
 */
using Oblatix.CyveTor.Server.Ai.Providers;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;
using Microsoft.Extensions.AI;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;

[UiRequest]
public record DeleteAiStarterMessageRequest(string Id) : IRequest<Unit>;

public class DeleteAiStarterMessageRequestHandler : IRequestHandler<DeleteAiStarterMessageRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public DeleteAiStarterMessageRequestHandler(
        GlobalAppSettings appSettings,
        IMultitenancySettings multitenancySettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _appSettings = appSettings;
        _multitenancySettings = multitenancySettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<Unit> Handle(DeleteAiStarterMessageRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

        // System messages come from a fixed list rather than stored settings, so they are checked
        // before any updater is opened.
        if (AiStarterMessages.System.Any(x => x.Id == request.Id))
            throw new InvalidOperationException("System starter messages cannot be deleted.");

        // The updater is disposed when the method returns, after CommitAsync has run.
        using var updater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        // The new value is derived from the settings held by this same updater, so the removal
        // applies to what it just read.
        var current = updater.GetAiStarterMessagesSettings();
        updater.SetAiStarterMessagesSettings(current.WithoutUserMessage(request.Id));
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
