/*
 * Declares the parameterless mediator request, open to passwordless UI access, for cancelling a
 * sign-in system switch.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Ui.ProgressInspection;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.SignInMethods;

[UiRequest(UiRequestAccess.Passwordless)]
public record CancelSignInSystemSwitchRequest : IRequest<CancelSignInSystemSwitchResponse>
{
}
