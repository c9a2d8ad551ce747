/*
 * Request to enable or disable one starter message by Id, accepted for both system and
 * user-defined messages.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Ai.StarterMessages;

[UiRequest(Oblatix.CyveTor.Shared.Ui.UiRequestAccess.Administration)]
public record SetAiStarterMessageEnabledRequest(string Id, bool Enabled) : IRequest<Unit>;
