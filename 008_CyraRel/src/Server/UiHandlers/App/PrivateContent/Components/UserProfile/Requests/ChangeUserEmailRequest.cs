/*
 * Request to set a new profile email for the user with the given ID.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.UserProfile.Requests;

[UiRequest(UiRequestAccess.EditingSubject)]
public record ChangeUserEmailRequest(int UserId, string NewEmail) : IRequest<Unit>;
