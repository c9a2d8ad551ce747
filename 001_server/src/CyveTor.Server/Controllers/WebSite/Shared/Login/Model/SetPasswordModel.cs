/*
 * Holds a new password and its confirmation, which must match when validated.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.Login.Model;

public record SetPasswordModel(string Password, string ConfirmPassword);
