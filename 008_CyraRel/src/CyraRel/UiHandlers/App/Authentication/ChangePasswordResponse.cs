/*
 * Answer holding the old-password result, new-password success and an optional validation message.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.Authentication;

public record ChangePasswordResponse(OldPasswordResultModel OldPassword, bool PasswordSuccess, string? PasswordValidationMessage);
