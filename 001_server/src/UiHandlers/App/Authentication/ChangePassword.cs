/*
 * Carries a password change through the mediator: old password, new password and its confirmation
 * in, a ChangePasswordResponse out.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

[UiRequest(UiRequestAccess.Authenticated)]
public record ChangePasswordRequest(string OldPassword, string Password, string ConfirmPassword)
    : IRequest<ChangePasswordResponse>;

/// <summary>
/// The old-password check and the new password's acceptance come back separately, with an optional
/// message.
/// </summary>
public record ChangePasswordResponse(OldPasswordResultModel OldPassword, bool PasswordSuccess,
    string? PasswordValidationMessage);
