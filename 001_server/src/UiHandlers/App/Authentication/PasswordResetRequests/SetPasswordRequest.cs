/*
 * Records for setting a password from a reset secret, and the resulting success flag and message.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

[UiRequest(UiRequestAccess.None)]
public record SetPasswordRequest(string Secret, string Password, string ConfirmPassword) : IRequest<SetPasswordResponse>;

public record SetPasswordResponse(bool Success, string Message);
