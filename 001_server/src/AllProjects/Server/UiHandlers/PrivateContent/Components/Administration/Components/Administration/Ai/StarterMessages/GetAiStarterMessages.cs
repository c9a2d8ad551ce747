/*
 * Declares the request and response shapes for reading AI starter messages: the request carries no
 * data, and the response wraps an array of starter message models.
 */
using Oblatix.CyveTor.Server.Ai.Providers;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Ai.Chat;
using Oblatix.CyveTor.Shared.Ai.Chat.StarterMessages;
using Microsoft.Extensions.AI;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;

[UiRequest]
public record GetAiStarterMessagesRequest : IRequest<GetAiStarterMessagesResponse>;

public record GetAiStarterMessagesResponse(
    AiStarterMessageModel[] StarterMessages);
