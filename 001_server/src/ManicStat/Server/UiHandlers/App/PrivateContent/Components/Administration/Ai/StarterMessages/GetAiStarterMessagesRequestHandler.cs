/*
 * Builds the administrator's list of AI starter messages from a settings snapshot and writes
 * nothing back. Built-in system messages come first, flagged IsSystem, with their enabled state
 * looked up by Id. User-defined messages follow in stored order, carrying their own Enabled value.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;

public class GetAiStarterMessagesRequestHandler(
    GlobalAppSettings appSettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
    : IRequestHandler<GetAiStarterMessagesRequest, GetAiStarterMessagesResponse>
{
    public Task<GetAiStarterMessagesResponse> Handle(GetAiStarterMessagesRequest request, CancellationToken cancellationToken)
    {
        // Throws before any settings are read if the caller lacks the ManageSettings operation.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.ManageSettings);

        var settings = appSettings.GetSnapshot().GetAiStarterMessagesSettings();
        var messages = new List<AiStarterMessageModel>();

        // System messages take their text from the built-in list, so only their enabled state
        // comes from settings.
        messages.AddRange(AiStarterMessages.System.Select(x => new AiStarterMessageModel(
            x.Id,
            x.Title,
            x.Instructions,
            true,
            settings.IsSystemEnabled(x.Id))));

        // A null user list counts as empty, so the response then holds only the system messages.
        messages.AddRange((settings.UserMessages ?? []).Select(x => new AiStarterMessageModel(
            x.Id,
            x.Title,
            x.Instructions,
            false,
            x.Enabled)));

        return Task.FromResult(new GetAiStarterMessagesResponse(messages.ToArray()));
    }
}
