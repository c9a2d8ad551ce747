/*
 * Carries the user model returned after adding a password user.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users.Requests;

public record AddPasswordUserResponse(UserManagementUserModel User);
