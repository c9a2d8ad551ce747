/*
 * Carries the e-mail address for a forgotten-password mail; marked UiRequestAccess.None.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

[UiRequest(UiRequestAccess.None)]
public record RequestPasswordResetRequest(string Email) : IRequest<Unit>;
